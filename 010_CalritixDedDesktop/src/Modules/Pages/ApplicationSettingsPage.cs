using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Domain.Settings;
using Calritix.Platform.MessageBox.Ui;
using Microsoft.Win32;
using Syncfusion.SfSkinManager;
using Syncfusion.Windows.Shared;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>
/// Uygulama Ayarları: hesaplama parametreleri, doküman saklama, açılış senkronizasyonu, tema, firma
/// bilgileri ve Logo J-HR aktarım değerleri. Bağlantı ayarları Kurulum Sihirbazı'ndadır; Kaydet
/// yalnızca bu sayfadaki alanları değiştirir.
/// </summary>
public sealed class ApplicationSettingsPage : UserControl
{
    private readonly Action<string> _pub;
    private readonly ApplicationSettingsStore _store = new();

    private readonly CheckBox _allowClosingWithDebt = Check("Kalan borcu olan dosya kapatılabilir");
    private readonly CheckBox _includeTip2 = Check("TIP=2 ek ödemeler kesinti hesabına dahil edilsin");
    private readonly DoubleTextBox _defaultKykRate = Number();
    private readonly DoubleTextBox _defaultFixedAmount = Number();
    private readonly DoubleTextBox _minimumIncome = Number();
    private readonly TextBox _documentPath = DialogChrome.DialogTextBox(34);
    private readonly CheckBox _deleteSourceFile = Check("Yüklenen evrakın kaynak dosyası silinsin");
    private readonly CheckBox _syncOnStartup = Check("Açılışta personel bilgileri ERP'den senkronize edilsin");
    private readonly CheckBox _darkTheme = Check("Koyu tema");
    private readonly TextBox _companyName = DialogChrome.DialogTextBox(34);
    private readonly TextBox _companyTitle = DialogChrome.DialogTextBox(34);
    private readonly TextBox _authorizedPerson = DialogChrome.DialogTextBox(34);
    private readonly TextBox _phone = DialogChrome.DialogTextBox(34);
    private readonly TextBox _email = DialogChrome.DialogTextBox(34);
    private readonly (string Label, TextBox Box, Func<LogoJhrExportSettings, int> Get, Action<LogoJhrExportSettings, int> Set)[] _logoJhr;

    public ApplicationSettingsPage(Action<string> pub)
    {
        _pub = pub ?? (_ => { });
        _logoJhr =
        [
            ("SGK Gün", IntBox(), s => s.SocialSecurityDays, (s, v) => s.SocialSecurityDays = v),
            ("Eksik Gün Nedeni", IntBox(), s => s.AbsenceReasonCode, (s, v) => s.AbsenceReasonCode = v),
            ("Vergi Ödeme Gün", IntBox(), s => s.TaxPaymentDays, (s, v) => s.TaxPaymentDays = v),
            ("Toplam Çalışma Gün", IntBox(), s => s.TotalWorkingDays, (s, v) => s.TotalWorkingDays = v),
            ("Ek Vergi Matrahı", IntBox(), s => s.AdditionalTaxBase, (s, v) => s.AdditionalTaxBase = v),
            ("Ar-Ge SGK Gün", IntBox(), s => s.RdSgkDays, (s, v) => s.RdSgkDays = v),
            ("Ar-Ge Gelir Vergisi Gün", IntBox(), s => s.RdIncomeTaxDays, (s, v) => s.RdIncomeTaxDays = v),
            ("Ek Asgari Ücret Matrahı", IntBox(), s => s.AdditionalMinWageBase, (s, v) => s.AdditionalMinWageBase = v),
            ("Dönem Sıra No", IntBox(), s => s.PeriodSequenceNumber, (s, v) => s.PeriodSequenceNumber = v),
            ("Çalışma Gün", IntBox(), s => s.WorkingDays, (s, v) => s.WorkingDays = v),
            ("Çalışma Saat", IntBox(), s => s.WorkingHours, (s, v) => s.WorkingHours = v),
            ("Fazla Mesai Saat", IntBox(), s => s.OvertimeHours, (s, v) => s.OvertimeHours = v),
            ("Normal Çalışma Saat", IntBox(), s => s.NormalWorkingHours, (s, v) => s.NormalWorkingHours = v),
        ];

        var save = ModulePageBase.ActionButton("✓", "Kaydet");
        var reload = ModulePageBase.ActionButton("↻", "Yenile");
        save.Click += (_, _) => Save();
        reload.Click += (_, _) => { LoadFromSettings(); _pub("Ayarlar yeniden yüklendi."); };

        var browse = ModulePageBase.ActionButton("⌕", "Gözat");
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "Doküman klasörünü seçin", InitialDirectory = Directory.Exists(_documentPath.Text) ? _documentPath.Text : string.Empty };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) _documentPath.Text = dialog.FolderName;
        };

        var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(ModulePageBase.Toolbar(save, reload));

        panel.Children.Add(Section("Hesaplama"));
        var calc = EnforcementOfficeDialog.FormGrid();
        EnforcementOfficeDialog.AddRow(calc, 0, "Varsayılan KYK Oranı (%)", _defaultKykRate);
        EnforcementOfficeDialog.AddRow(calc, 1, "Varsayılan Sabit Kesinti", _defaultFixedAmount);
        EnforcementOfficeDialog.AddRow(calc, 2, "Asgari Geçim Koruması", _minimumIncome);
        panel.Children.Add(calc);
        panel.Children.Add(_includeTip2);
        panel.Children.Add(_allowClosingWithDebt);

        panel.Children.Add(Section("Doküman Saklama"));
        var docs = EnforcementOfficeDialog.FormGrid();
        EnforcementOfficeDialog.AddRow(docs, 0, "Klasör", _documentPath);
        Grid.SetColumn(browse, 2);
        browse.VerticalAlignment = VerticalAlignment.Top;
        docs.Children.Add(browse);
        panel.Children.Add(docs);
        panel.Children.Add(_deleteSourceFile);

        panel.Children.Add(Section("Genel"));
        panel.Children.Add(_syncOnStartup);
        panel.Children.Add(_darkTheme);

        panel.Children.Add(Section("Firma Bilgileri"));
        var company = EnforcementOfficeDialog.FormGrid();
        EnforcementOfficeDialog.AddRow(company, 0, "Firma Adı", _companyName);
        EnforcementOfficeDialog.AddRow(company, 1, "Unvan", _companyTitle);
        EnforcementOfficeDialog.AddRow(company, 2, "Yetkili", _authorizedPerson);
        EnforcementOfficeDialog.AddRow(company, 3, "Telefon", _phone);
        EnforcementOfficeDialog.AddRow(company, 4, "E-posta", _email);
        panel.Children.Add(company);

        panel.Children.Add(Section("Logo J-HR Aktarım Değerleri"));
        var logo = EnforcementOfficeDialog.FormGrid();
        for (var i = 0; i < _logoJhr.Length; i++)
            EnforcementOfficeDialog.AddRow(logo, i, _logoJhr[i].Label, _logoJhr[i].Box);
        panel.Children.Add(logo);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        LoadFromSettings();
    }

    private void LoadFromSettings()
    {
        var s = _store.Read();
        _allowClosingWithDebt.IsChecked = s.AllowClosingFileWithRemainingDebt;
        _includeTip2.IsChecked = s.IncludeTip2InCalculation;
        _defaultKykRate.Value = (double)s.DefaultKykRate;
        _defaultFixedAmount.Value = (double)s.DefaultFixedDeductionAmount;
        _minimumIncome.Value = (double)s.MinimumIncomeProtectionAmount;
        _documentPath.Text = s.DocumentStoragePath;
        _deleteSourceFile.IsChecked = s.DeleteSourceFileAfterUpload;
        _syncOnStartup.IsChecked = s.SyncPersonelOnStartup;
        _darkTheme.IsChecked = s.IsDarkTheme;
        _companyName.Text = s.ActivationCompanyName;
        _companyTitle.Text = s.ActivationCompanyTitle;
        _authorizedPerson.Text = s.ActivationAuthorizedPerson;
        _phone.Text = s.ActivationPhone;
        _email.Text = s.ActivationEmail;
        foreach (var field in _logoJhr)
            field.Box.Text = field.Get(s.LogoJhrExport).ToString(CultureInfo.InvariantCulture);
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_documentPath.Text))
        {
            AppMessageBox.Show("Doküman klasörü boş olamaz.", "Eksik Bilgi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        foreach (var field in _logoJhr)
        {
            if (!int.TryParse(field.Box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                AppMessageBox.Show($"'{field.Label}' tam sayı olmalıdır.", "Geçersiz Değer", MessageBoxButton.OK, MessageBoxImage.Warning);
                field.Box.Focus();
                return;
            }
        }

        // Read again so values other screens saved meanwhile (connections, remember-me) are kept.
        var s = _store.Read();
        var themeChanged = s.IsDarkTheme != (_darkTheme.IsChecked == true);
        s.AllowClosingFileWithRemainingDebt = _allowClosingWithDebt.IsChecked == true;
        s.IncludeTip2InCalculation = _includeTip2.IsChecked == true;
        s.DefaultKykRate = (decimal)(_defaultKykRate.Value ?? 0);
        s.DefaultFixedDeductionAmount = (decimal)(_defaultFixedAmount.Value ?? 0);
        s.MinimumIncomeProtectionAmount = (decimal)(_minimumIncome.Value ?? 0);
        s.DocumentStoragePath = _documentPath.Text.Trim();
        s.DeleteSourceFileAfterUpload = _deleteSourceFile.IsChecked == true;
        s.SyncPersonelOnStartup = _syncOnStartup.IsChecked == true;
        s.IsDarkTheme = _darkTheme.IsChecked == true;
        s.ActivationCompanyName = _companyName.Text.Trim();
        s.ActivationCompanyTitle = _companyTitle.Text.Trim();
        s.ActivationAuthorizedPerson = _authorizedPerson.Text.Trim();
        s.ActivationPhone = _phone.Text.Trim();
        s.ActivationEmail = _email.Text.Trim();
        foreach (var field in _logoJhr)
            field.Set(s.LogoJhrExport, int.Parse(field.Box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture));

        try
        {
            _store.Write(s);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Ayarlar kaydedilemedi:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (themeChanged)
        {
            var theme = new Theme(s.IsDarkTheme ? "Windows11Dark" : "Windows11Light");
            SfSkinManager.ApplicationTheme = theme;
            if (Window.GetWindow(this) is { } window) SfSkinManager.SetTheme(window, theme);
            App.UpdateCompatBrushes(s.IsDarkTheme);
        }
        _pub("Uygulama ayarları kaydedildi.");
    }

    private static TextBlock Section(string text)
    {
        var title = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 10) };
        title.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        return title;
    }

    private static CheckBox Check(string text)
    {
        var box = new CheckBox { Content = text, Margin = new Thickness(150, 0, 0, 10) };
        box.SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        return box;
    }

    private static DoubleTextBox Number()
    {
        var box = new DoubleTextBox { NumberDecimalDigits = 2, MinValue = 0, MaxValue = 999_999_999 };
        box.SetResourceReference(BackgroundProperty, "ControlBackgroundBrush");
        box.SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        box.SetResourceReference(BorderBrushProperty, "ControlBorderBrush");
        return box;
    }

    private static TextBox IntBox() => DialogChrome.DialogTextBox(34);
}
