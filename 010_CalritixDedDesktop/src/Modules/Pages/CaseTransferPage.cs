using System.Data;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Platform.MessageBox.Ui;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>
/// Dosya virmanı: seçilen kesinti dosyası, kuralları ve evraklarıyla birlikte yeni dosya numarası
/// altına kopyalanır (dbo.ATA_P_KESINTI_DOSYA_VIRMAN_KOPYALA).
/// </summary>
public sealed class CaseTransferPage : ModulePageBase
{
    private readonly SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly TextBox _oldFileNo = new() { IsReadOnly = true };
    private readonly TextBox _newFileNo = new();
    private readonly TextBlock _selectionText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    private DataTable? _cases;

    public CaseTransferPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        foreach (var box in new[] { _oldFileNo, _newFileNo })
        {
            box.Height = 34;
            box.Margin = new Thickness(0, 0, 0, 12);
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
            box.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
            box.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        }
        _selectionText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var transfer = ActionButton("⇩", "Virman / Kopyala");
        transfer.Click += async (_, _) => await TransferAsync();
        _grid.SelectionChanged += (_, _) => ShowSelection();

        var layout = Root();
        layout.Children.Add(GridHeader(_searchBox, Array.Empty<UIElement>(),
            ColumnButton(_grid), PrintButton(_grid, "DosyaVirman"), ExportButton(_grid, "DosyaVirman"), RefreshButton(LoadAsync)));

        var form = new StackPanel { Margin = new Thickness(16) };
        var heading = new TextBlock { Text = "Dosya Virmanı", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        var info = new TextBlock
        {
            Text = "Listeden kopyalanacak dosyayı seçin ve yeni dosya numarasını girin. Dosya, kesinti kuralları ve evraklarıyla birlikte yeni numaraya aktarılır.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };
        info.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        form.Children.Add(heading);
        form.Children.Add(info);
        form.Children.Add(_selectionText);
        form.Children.Add(SingleTextEditDialog.Label("Mevcut Dosya No"));
        form.Children.Add(_oldFileNo);
        form.Children.Add(SingleTextEditDialog.Label("Yeni Dosya No"));
        form.Children.Add(_newFileNo);
        transfer.HorizontalAlignment = HorizontalAlignment.Left;
        form.Children.Add(transfer);
        var formBorder = new Border { BorderThickness = new Thickness(1), Margin = new Thickness(8, 0, 0, 0), Child = form };
        formBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        formBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        body.Children.Add(_grid);
        Grid.SetColumn(formBorder, 1);
        body.Children.Add(formBorder);
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        Content = layout;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _cases = await DataService.GetDeductionCasesAsync();
            BindGrid(_grid, _cases, _searchBox);
            ShowSelection();
            PublishMessage("Kesinti dosyaları yüklendi.");
        }
        catch (Exception ex)
        {
            PublishMessage("Dosyalar yüklenemedi: " + ex.Message);
        }
    }

    private void ShowSelection()
    {
        if (_grid.SelectedItem is DataRowView row)
        {
            _oldFileNo.Text = row["DosyaNo"]?.ToString() ?? string.Empty;
            _selectionText.Text = $"{row["AdSoyad"]} — {row["KesintiTip"]} — {row["IcraDai"]}";
        }
        else
        {
            _oldFileNo.Text = string.Empty;
            _selectionText.Text = "Dosya seçilmedi.";
        }
    }

    private async Task TransferAsync()
    {
        var oldFileNo = _oldFileNo.Text.Trim();
        var newFileNo = (_newFileNo.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(oldFileNo)) { ShowWarning("Kopyalanacak dosyayı listeden seçiniz."); return; }
        if (string.IsNullOrWhiteSpace(newFileNo)) { ShowWarning("Yeni dosya numarasını giriniz."); return; }
        if (string.Equals(oldFileNo, newFileNo, StringComparison.OrdinalIgnoreCase)) { ShowWarning("Yeni dosya numarası mevcut numara ile aynı olamaz."); return; }
        if (_cases is not null && _cases.AsEnumerable().Any(r => string.Equals(r["DosyaNo"]?.ToString()?.Trim(), newFileNo, StringComparison.OrdinalIgnoreCase)))
        {
            ShowWarning($"{newFileNo} numaralı bir dosya zaten var.");
            return;
        }
        if (AppMessageBox.Show($"{oldFileNo} numaralı dosya {newFileNo} numarasına kopyalansın mı?", "Dosya Virmanı",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        try
        {
            await DataService.CopyDeductionCaseAsync(oldFileNo, newFileNo);
            _newFileNo.Text = string.Empty;
            await LoadAsync();
            PublishMessage($"{oldFileNo} → {newFileNo} virmanı tamamlandı.");
        }
        catch (Exception ex)
        {
            PublishMessage("Virman hatası: " + ex.Message);
            AppMessageBox.Show("Dosya kopyalanamadı:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
