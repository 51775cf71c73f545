/*
 * Shows a read-only summary of the deduction-tracking database and ERP connection settings read
 * from ApplicationSettingsStore. The constructor builds a two-row grid: a toolbar with setup,
 * settings-navigation and refresh buttons on top, and a content host below it. RefreshContent
 * re-reads the store and replaces the host's content with a newly built panel of section titles,
 * badges and label/value grids. It runs once at construction and again after a refresh click or a
 * confirmed setup wizard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Domain.Erp;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>ERP Bağlantıları (kesinti DB + ERP) sayfası. Veriler uygulama ayarlarından okunup tazelenir.</summary>
public sealed class ErpConnectionsPage : UserControl
{
    /// <summary>
    /// Status-message sink that is never null after construction, because a null argument is
    /// replaced with a no-op, so later calls need no null check.
    /// </summary>
    private readonly Action<string> _pub;
    /// <summary>
    /// Optional host callback; when it is absent, the settings button only posts a hint message.
    /// </summary>
    private readonly Action<string>? _navigate;
    /// <summary>
    /// Holds the current settings view; RefreshContent swaps its content as a whole instead of
    /// updating controls in place.
    /// </summary>
    private readonly ContentControl _contentHost = new();
    private readonly Syncfusion.Windows.Tools.Controls.ButtonAdv _openSetup;
    private readonly Syncfusion.Windows.Tools.Controls.ButtonAdv _openAppSettings;
    private readonly Syncfusion.Windows.Tools.Controls.ButtonAdv _refresh;
    /// <summary>
    /// Read again on every refresh, so the page shows settings saved elsewhere once the user
    /// refreshes.
    /// </summary>
    private readonly ApplicationSettingsStore _store = new();

    public ErpConnectionsPage(Action<string> pub, Action<string>? navigate = null)
    {
        _pub = pub ?? (_ => { });
        _navigate = navigate;
        _openSetup = ModulePageBase.ActionButton("⚙", "Kurulum Sihirbazını Aç");
        _openAppSettings = ModulePageBase.ActionButton("✎", "Uygulama Ayarlarına Git");
        _refresh = ModulePageBase.ActionButton("↻", "Yenile");
        _openSetup.Click += (_, _) =>
        {
            var w = new SetupWizardWindow { Owner = Window.GetWindow(this) };
            // Only a dialog result of true counts as a saved change, so a cancelled or closed
            // wizard neither posts a message nor re-reads settings.
            if (w.ShowDialog() == true) { _pub("Veritabanı ayarları güncellendi."); RefreshContent(); }
        };
        _openAppSettings.Click += (_, _) =>
        {
            if (_navigate is not null) _navigate("application-settings");
            else _pub("Uygulama ayarları için sol menüden 'Ayarlar' seçiniz.");
        };
        _refresh.Click += (_, _) => RefreshContent();

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 sizes to the toolbar, and row 1 takes the remaining height so the scroll viewer
        // inside the content host has a bounded area to scroll in.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new StackPanel { Margin = new Thickness(24, 24, 24, 0) };
        toolbar.Children.Add(ModulePageBase.Toolbar(_openSetup, _openAppSettings, _refresh));
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        Grid.SetRow(_contentHost, 1);
        root.Children.Add(_contentHost);

        Content = root;
        // Initial fill so the page is populated before any button is pressed.
        RefreshContent();
    }

    private void RefreshContent()
    {
        // Each refresh rebuilds the whole visual tree from a fresh settings snapshot; nothing from
        // the previous view is reused.
        var settings = _store.Read();
        var scroll = new ScrollViewer();
        var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 800 };
        scroll.Content = panel;

        // ── Kestakip DB ──
        panel.Children.Add(SectionTitle("Kesinti Takip Veritabanı"));
        // When integrated security is off, authentication shows only the SQL user name and no
        // password.
        panel.Children.Add(InfoGrid(
            ("Sunucu", settings.ServerName),
            ("Port", settings.KestakipPort),
            ("Veritabanı", settings.KestakipDatabaseName),
            ("Sağlayıcı", settings.KestakipProvider.ToString()),
            ("Kimlik Doğrulama", settings.UseIntegratedSecurity ? "Windows (Integrated)" : $"SQL — {settings.SqlUserName}")));

        // ── ERP ──
        panel.Children.Add(SectionTitle("ERP Bağlantısı"));
        // The badge text and colour use the same mode test as the detail grid below, so the badge
        // and the fields always agree.
        panel.Children.Add(Badge(settings.ErpConnectionMode == ErpConnectionMode.Sql ? "SQL Bağlantı" : "Web Servis",
            settings.ErpConnectionMode == ErpConnectionMode.Sql ? "#1E408A" : "#27AE60"));

        // Any mode other than Sql falls into the web-service branch.
        if (settings.ErpConnectionMode == ErpConnectionMode.Sql)
        {
            panel.Children.Add(InfoGrid(
                ("ERP Sistemi", settings.ErpType.ToDisplayString()),
                ("Sunucu", settings.SqlErp.ServerName),
                ("Port", settings.SqlErp.Port),
                ("Veritabanı", settings.SqlErp.DatabaseName),
                ("Kimlik Doğrulama", settings.SqlErp.UseIntegratedSecurity ? "Windows (Integrated)" : $"SQL — {settings.SqlErp.UserName}")));
        }
        else
        {
            panel.Children.Add(InfoGrid(
                ("ERP Sistemi", settings.ErpType.ToDisplayString()),
                ("Base URL", settings.WebServiceErp.BaseUrl),
                ("Firma Kodu", settings.WebServiceErp.CompanyCode),
                ("Kullanıcı", settings.WebServiceErp.UserName),
                ("API Key", Mask(settings.WebServiceErp.ApiKey)),
                ("API Secret", Mask(settings.WebServiceErp.ApiSecret)),
                ("Token URL", string.IsNullOrWhiteSpace(settings.WebServiceErp.TokenUrl) ? "—" : settings.WebServiceErp.TokenUrl)));
        }

        // ── Kaynak isimleri ──
        panel.Children.Add(SectionTitle("ERP Kaynak İsimleri"));
        panel.Children.Add(InfoGrid(
            ("Personel Listesi View", settings.PayrollEarningsViewName),
            ("Personel Bilgi View", settings.PayrollInfoViewName),
            ("Puantaj Tablosu", settings.PayrollMonthlyTableName),
            ("KYK Tanım Tablosu", settings.PayrollDefinitionTableName)));

        // ── Hesaplama ──
        panel.Children.Add(SectionTitle("Hesaplama Ayarları"));
        // A single badge whose text and colour both follow IncludeTip2InCalculation.
        panel.Children.Add(Badge(
            settings.IncludeTip2InCalculation ? "TIP=2 ek ödemeler kesintiye DAHİL" : "TIP=2 ek ödemeler kesintiye DAHİL DEĞİL",
            settings.IncludeTip2InCalculation ? "#27AE60" : "#E67E22"));

        // ── Doküman Saklama ──
        panel.Children.Add(SectionTitle("Doküman Saklama"));
        panel.Children.Add(InfoGrid(("Klasör", settings.DocumentStoragePath)));

        // The new view is assigned only after it is fully built, so it appears in one step.
        _contentHost.Content = scroll;
    }

    private static TextBlock SectionTitle(string t) => new()
    {
        Text = t,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 20, 0, 8)
    };

    private static Border Badge(string text, string hexColor)
    {
        // Parses a hex colour string; only the literal colours in RefreshContent reach this call.
        var color = (Color)ColorConverter.ConvertFromString(hexColor);
        return new Border
        {
            Background = new SolidColorBrush(color),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    /// <summary>
    /// Builds a two-column grid with a 200-pixel label column and a value column that takes the
    /// rest of the width and wraps. Each tuple gets its own auto-height row. Null or whitespace
    /// values show as "—", so empty settings stay visible instead of collapsing.
    /// </summary>
    private static Grid InfoGrid(params (string Name, string? Value)[] rows)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var r = 0;
        foreach (var (name, value) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock
            {
                Text = name,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 16, 6),
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80))
            };
            var val = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(lbl, r);
            grid.Children.Add(lbl);
            Grid.SetRow(val, r);
            Grid.SetColumn(val, 1);
            grid.Children.Add(val);
            // r is the row index, which keeps a tuple's label and value on the same row.
            r++;
        }
        return grid;
    }

    /// <summary>
    /// Masks a credential for display. Blank input gives "—". A value longer than four characters
    /// keeps its first four and adds one star per remaining character, up to 12: a 10-character key
    /// becomes its first four plus 6 stars, and a 30-character key its first four plus 12 stars. A
    /// value of four or fewer characters becomes all stars, so 3 characters give "***".
    /// </summary>
    private static string Mask(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        if (value.Length > 4) return value[..4] + new string('*', Math.Min(value.Length - 4, 12));
        return new string('*', value.Length);
    }
}
