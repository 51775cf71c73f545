using System.Data;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Syncfusion.Windows.Shared;

namespace Calritix.Ded.Desktop.Modules.Dialogs;

/// <summary>
/// Suggests canonical names for workplace variants that differ only in letter case, Turkish
/// characters, spacing or punctuation ("ABC LTD. ŞTİ." / "Abc Ltd Şti"). Each group takes its
/// existing canonical name, else the variant with the most personnel. The user ticks the rows to
/// apply; AcceptedMappings holds them after Save.
/// </summary>
public sealed class WorkplaceAutoMatchPreviewDialog : ChromelessWindow
{
    private readonly List<SuggestionRow> _rows;

    public IReadOnlyList<(string Kaynak, string? IsyeriKodu, string IsyeriAdi, string KanonikIsyeriAdi)> AcceptedMappings { get; private set; } = [];

    public WorkplaceAutoMatchPreviewDialog(DataTable variants)
    {
        Title = "Otomatik İşyeri Eşleştirme Önerileri";
        Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/appico.ico"));
        Width = 1000;
        Height = 620;
        ShowTitle = true;
        TitleBarHeight = 38;
        ShowMinimizeButton = false;
        CloseButtonTemplate = DialogChrome.CloseButtonTemplate();
        CornerRadius = new CornerRadius(0);
        BorderThickness = new Thickness(0);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        SetResourceReference(TitleBarForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(ResizeBorderBrushProperty, "BorderBrush");

        _rows = BuildSuggestions(variants);

        var info = new TextBlock
        {
            Text = _rows.Count == 0
                ? "Birleştirilecek benzer işyeri adı bulunamadı."
                : $"{_rows.Count} varyasyon için öneri bulundu. Uygulanacak satırları işaretleyin; önerilen adı düzenleyebilirsiniz.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        info.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = _rows
        };
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "UYGULA", Binding = new Binding(nameof(SuggestionRow.Apply)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        grid.Columns.Add(new DataGridTextColumn { Header = "KAYNAK", Binding = new Binding(nameof(SuggestionRow.Kaynak)), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "İŞYERİ KODU", Binding = new Binding(nameof(SuggestionRow.IsyeriKodu)), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "İŞYERİ ADI", Binding = new Binding(nameof(SuggestionRow.IsyeriAdi)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "PERSONEL", Binding = new Binding(nameof(SuggestionRow.PersonelSayisi)), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "MEVCUT KANONİK", Binding = new Binding(nameof(SuggestionRow.MevcutKanonik)), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "ÖNERİLEN KANONİK AD", Binding = new Binding(nameof(SuggestionRow.OnerilenKanonik)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var selectAll = ModulePageBase.ActionButton("✓", "Tümünü Seç");
        var selectNone = ModulePageBase.ActionButton("×", "Seçimi Kaldır");
        selectAll.Click += (_, _) => { grid.CommitEdit(); _rows.ForEach(r => r.Apply = true); grid.Items.Refresh(); };
        selectNone.Click += (_, _) => { grid.CommitEdit(); _rows.ForEach(r => r.Apply = false); grid.Items.Refresh(); };
        var apply = ModulePageBase.ActionButton("✓", "Uygula");
        var cancel = ModulePageBase.ActionButton("×", "Vazgeç");
        apply.Click += (_, _) =>
        {
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            AcceptedMappings = _rows
                .Where(r => r.Apply && !string.IsNullOrWhiteSpace(r.OnerilenKanonik))
                .Select(r => (r.Kaynak, r.IsyeriKodu, r.IsyeriAdi, r.OnerilenKanonik.Trim()))
                .ToList();
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        var left = ModulePageBase.Toolbar(selectAll, selectNone);
        var right = ModulePageBase.Toolbar(apply, cancel);
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        actions.Children.Add(left);
        actions.Children.Add(right);

        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(info, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(info);
        root.Children.Add(actions);
        root.Children.Add(grid);
        Content = root;
    }

    /// <summary>
    /// Groups variants by their folded name and proposes one canonical name per group of two or
    /// more variants. Variants already mapped to the proposed name are left out.
    /// </summary>
    internal static List<SuggestionRow> BuildSuggestions(DataTable variants)
    {
        var items = variants.AsEnumerable()
            .Select(r => new SuggestionRow
            {
                Kaynak = r["Kaynak"]?.ToString() ?? string.Empty,
                IsyeriKodu = r["IsyeriKodu"] == DBNull.Value ? null : r["IsyeriKodu"]?.ToString(),
                IsyeriAdi = r["IsyeriAdi"]?.ToString() ?? string.Empty,
                PersonelSayisi = variants.Columns.Contains("PersonelSayisi") && r["PersonelSayisi"] != DBNull.Value ? Convert.ToInt32(r["PersonelSayisi"], CultureInfo.InvariantCulture) : 0,
                MevcutKanonik = r["KanonikIsyeriAdi"] == DBNull.Value ? null : r["KanonikIsyeriAdi"]?.ToString()
            })
            .Where(r => !string.IsNullOrWhiteSpace(r.IsyeriAdi))
            .ToList();

        var result = new List<SuggestionRow>();
        foreach (var group in items.GroupBy(r => FoldName(r.IsyeriAdi)).Where(g => g.Key.Length > 0))
        {
            var members = group.ToList();
            if (members.Select(m => m.IsyeriAdi).Distinct(StringComparer.Ordinal).Count() < 2) continue;

            var canonical = members.Where(m => !string.IsNullOrWhiteSpace(m.MevcutKanonik))
                .GroupBy(m => m.MevcutKanonik!.Trim())
                .OrderByDescending(g => g.Sum(m => m.PersonelSayisi))
                .Select(g => g.Key)
                .FirstOrDefault()
                ?? members.OrderByDescending(m => m.PersonelSayisi).ThenByDescending(m => m.IsyeriAdi.Length).First().IsyeriAdi.Trim();

            foreach (var member in members.Where(m => !string.Equals(m.MevcutKanonik?.Trim(), canonical, StringComparison.Ordinal)))
            {
                member.OnerilenKanonik = canonical;
                member.Apply = true;
                result.Add(member);
            }
        }
        return result.OrderBy(r => r.OnerilenKanonik, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.IsyeriAdi, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Upper-cases with Turkish rules, maps Turkish letters to ASCII and keeps letters and digits
    /// only: "Abc Ltd. Şti." and "ABC LTD ŞTİ" both give "ABCLTDSTI".
    /// </summary>
    internal static string FoldName(string name)
    {
        var upper = name.ToUpper(new CultureInfo("tr-TR"));
        var builder = new StringBuilder(upper.Length);
        foreach (var ch in upper)
        {
            var mapped = ch switch { 'Ç' => 'C', 'Ğ' => 'G', 'İ' => 'I', 'Ö' => 'O', 'Ş' => 'S', 'Ü' => 'U', _ => ch };
            if (char.IsLetterOrDigit(mapped)) builder.Append(mapped);
        }
        return builder.ToString();
    }

    internal sealed class SuggestionRow
    {
        public bool Apply { get; set; }
        public string Kaynak { get; set; } = string.Empty;
        public string? IsyeriKodu { get; set; }
        public string IsyeriAdi { get; set; } = string.Empty;
        public int PersonelSayisi { get; set; }
        public string? MevcutKanonik { get; set; }
        public string OnerilenKanonik { get; set; } = string.Empty;
    }
}
