using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Activation;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Modules;
using Calritix.Ded.Desktop.Security;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.MessageBox.Ui;
using Syncfusion.SfSkinManager;
using Syncfusion.Windows.Shared;

namespace Calritix.Ded.Desktop;

/// <summary>
/// Application shell: a sidebar with every module key of ModulePageFactory, the page host, the
/// status line fed by the pages' publishMessage, the dark/light switch and the account menu
/// (own password, activation, renewal, membership, logout, exit).
/// </summary>
public partial class MainWindow : ChromelessWindow
{
    /// <summary>
    /// Sidebar groups; each key is one ModulePageFactory case and its title is shown in the header.
    /// </summary>
    internal static readonly (string Group, (string Key, string Title)[] Items)[] Modules =
    [
        ("Genel", [("dashboard", "Ana Sayfa")]),
        ("Dosya İşlemleri", [
            ("deduction-case-list", "Kesinti Dosyaları"),
            ("deduction-case-new", "Yeni Kesinti Dosyası"),
            ("case-transfer", "Dosya Virman / Kopyalama")]),
        ("Hesaplama", [
            ("accrual-calculation", "Borç Hakediş Hesaplama"),
            ("accrual-history", "Hakediş Geçmişi")]),
        ("Raporlar", [
            ("employee-deduction-report", "Personel Kesinti Raporu"),
            ("payment-list-report", "Ödeme Listesi Raporu"),
            ("deduction-control-report", "Kesinti Kontrol Raporu"),
            ("erp-comparison-report", "ERP Karşılaştırma Raporu"),
            ("workplace-analysis", "İşyeri Analizi")]),
        ("Personel", [
            ("employees", "Personel Listesi"),
            ("workplace-mapping", "İşyeri Eşleştirme"),
            ("manual-sync", "Personel Senkronizasyonu"),
            ("sync-history", "Senkronizasyon Geçmişi")]),
        ("Tanımlamalar", [
            ("deduction-types", "Kesinti Tipleri"),
            ("enforcement-offices", "İcra Daireleri")]),
        ("Ayarlar", [
            ("erp-connections", "ERP Bağlantıları"),
            ("application-settings", "Uygulama Ayarları")]),
        ("Yönetim", [
            ("users", "Kullanıcılar"),
            ("audit-logs", "İşlem Logları"),
            ("tenant-users", "Platform Kullanıcıları"),
            ("membership", "Üyelik ve Abonelik"),
            ("about", "Hakkında")]),
    ];

    private readonly KestakipDataService _dataService;
    private readonly ApplicationSettingsStore _settingsStore;
    private readonly IActivationRuntimeStateStore _runtimeStateStore;
    private readonly Dictionary<string, Button> _navButtons = new(StringComparer.Ordinal);
    private string? _currentKey;

    public MainWindow(KestakipDataService dataService, ApplicationSettingsStore settingsStore, IActivationRuntimeStateStore runtimeStateStore)
    {
        _dataService = dataService;
        _settingsStore = settingsStore;
        _runtimeStateStore = runtimeStateStore;
        InitializeComponent();
        Icon = DedAppIcon.TryLoad();
        LogoImage.Source = DedAppIcon.TryLoad();
        SetResourceReference(TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        SetResourceReference(TitleBarForegroundProperty, "PrimaryTextBrush");

        BuildNavigation();
        UpdateUserText();
        UpdateThemeButton(_settingsStore.Read().IsDarkTheme);
        Loaded += (_, _) => Navigate("dashboard");
    }

    private void BuildNavigation()
    {
        NavPanel.Children.Clear();
        _navButtons.Clear();
        foreach (var (group, items) in Modules)
        {
            var header = new TextBlock { Text = group.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 14, 0, 4) };
            header.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            NavPanel.Children.Add(header);
            foreach (var (key, title) in items)
            {
                var button = new Button
                {
                    Content = title,
                    Tag = key,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 7, 12, 7),
                    Margin = new Thickness(0, 1, 0, 1),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                button.SetResourceReference(BackgroundProperty, "SidebarBackgroundBrush");
                button.SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
                button.Click += (_, _) => Navigate(key);
                _navButtons[key] = button;
                NavPanel.Children.Add(button);
            }
        }
    }

    /// <summary>
    /// Shows the page for a module key; pages call this back through the factory's navigate
    /// argument. A page that fails to build leaves the current page in place.
    /// </summary>
    public void Navigate(string key)
    {
        FrameworkElement page;
        try
        {
            page = ModulePageFactory.Create(key, _dataService, PublishMessage, Navigate);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Sayfa açılamadı: {Key}", key);
            PublishMessage("Sayfa açılamadı: " + ex.Message);
            return;
        }

        // Views resolved as singletons (About) may still sit in the host; detach before re-adding.
        ContentHost.Content = null;
        ContentHost.Content = page;
        _currentKey = key;
        PageTitleText.Text = TitleOf(key);
        foreach (var (navKey, button) in _navButtons)
            button.SetResourceReference(BackgroundProperty, navKey == key ? "SelectedBrush" : "SidebarBackgroundBrush");
    }

    private static string TitleOf(string key) =>
        Modules.SelectMany(g => g.Items).FirstOrDefault(i => i.Key == key).Title ?? "Ana Sayfa";

    private void PublishMessage(string message)
    {
        // Pages may publish from continuations; the status line is updated on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => PublishMessage(message));
            return;
        }
        StatusText.Text = message;
        StatusTimeText.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    private void UpdateUserText()
    {
        UserText.Text = string.IsNullOrWhiteSpace(CurrentSession.UserName)
            ? string.Empty
            : CurrentSession.UserName + (CurrentSession.IsAdmin ? " (Yönetici)" : string.Empty);
    }

    private void UpdateThemeButton(bool dark) => ThemeToggleButton.Content = dark ? "☀ Açık Tema" : "☾ Koyu Tema";

    private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = _settingsStore.Read();
        settings.IsDarkTheme = !settings.IsDarkTheme;
        _settingsStore.Write(settings);
        var theme = new Theme(settings.IsDarkTheme ? "Windows11Dark" : "Windows11Light");
        SfSkinManager.ApplicationTheme = theme;
        SfSkinManager.SetTheme(this, theme);
        App.UpdateCompatBrushes(settings.IsDarkTheme);
        UpdateThemeButton(settings.IsDarkTheme);
        PublishMessage(settings.IsDarkTheme ? "Koyu tema uygulandı." : "Açık tema uygulandı.");
    }

    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        var isTenantAdmin = _runtimeStateStore.TryRead()?.IsTenantAdmin == true;
        var menu = new ContextMenu { PlacementTarget = AccountButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(MenuItem("Şifremi Değiştir", async () => await ChangeOwnPasswordAsync()));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Aktivasyon", () => ShowThemed(App.CreateActivationDialog())));
        var renew = MenuItem("Aktivasyonu Yenile", () => ShowThemed(App.CreateTenantActivationRenewalDialog()));
        var membership = MenuItem("Üyelik / Abonelik", () => ShowThemed(App.CreateMembershipDialog()));
        // Renewal and the subscription checkout are tenant-admin operations.
        renew.IsEnabled = membership.IsEnabled = isTenantAdmin;
        menu.Items.Add(renew);
        menu.Items.Add(membership);
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Oturumu Kapat", Logout));
        menu.Items.Add(MenuItem("Çıkış", Exit));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Closing the main window ends the app (ShutdownMode.OnMainWindowClose).
    /// </summary>
    private void Exit()
    {
        if (AppMessageBox.Show("Uygulamadan çıkmak istediğinize emin misiniz?", "Calritix Kesinti Takip",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            Close();
    }

    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private void ShowThemed(Window dialog)
    {
        dialog.Owner = this;
        SfSkinManager.SetTheme(dialog, new Theme(_settingsStore.Read().IsDarkTheme ? "Windows11Dark" : "Windows11Light"));
        dialog.ShowDialog();
        // Activation or membership may have changed what the current page shows.
        if (_currentKey is "about" or "membership" or "tenant-users") Navigate(_currentKey);
    }

    private async Task ChangeOwnPasswordAsync()
    {
        var dialog = new ChangeOwnPasswordDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var changed = await _dataService.ChangeOwnPasswordAsync(CurrentSession.UserName ?? string.Empty, dialog.CurrentPassword, dialog.NewPassword);
            if (changed)
            {
                PublishMessage("Şifreniz değiştirildi.");
                AppMessageBox.Show("Şifreniz değiştirildi.", "Şifre Değiştir", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                AppMessageBox.Show("Mevcut şifre hatalı.", "Şifre Değiştir", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Şifre değiştirilemedi:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns to the login window without ending the process; a cancelled login ends the app.
    /// </summary>
    private void Logout()
    {
        if (AppMessageBox.Show("Oturumu kapatmak istiyor musunuz?", "Oturumu Kapat", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        ContentHost.Content = null;
        Hide();
        var login = new LoginWindow { Owner = System.Windows.Application.Current.Windows.OfType<ApplicationOwnerWindow>().FirstOrDefault() };
        if (login.ShowDialog() != true)
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        CurrentSession.UserName = login.AuthenticatedUserName;
        CurrentSession.IsAdmin = login.AuthenticatedIsAdmin;
        CurrentSession.Email = login.AuthenticatedEmail;
        UpdateUserText();
        Show();
        Navigate("dashboard");
    }
}
