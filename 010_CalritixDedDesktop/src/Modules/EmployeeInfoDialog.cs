/*
 * Shows one employee record from a DataRow as a read-only list of label and value pairs, in a
 * fixed-width window whose height fits its content. The constructor sets the window chrome and
 * theme brushes. It then reads each field through the Text and Date helpers, which turn a missing
 * column or a DBNull cell into an empty string, so a row with any set of columns can be passed.
 * Each pair becomes one grid row, and the only action is a Kapat button that closes the window.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Ded.Desktop.Modules;

public sealed class EmployeeInfoDialog : ChromelessWindow
{
    public EmployeeInfoDialog(DataRow row)
    {
        Title = "Personel Bilgisi";
        Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/appico.ico"));
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowTitle = true;
        TitleBarHeight = 38;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        CloseButtonTemplate = DialogChrome.CloseButtonTemplate();
        CornerRadius = new CornerRadius(0);
        ResizeBorderThickness = new Thickness(0);
        BorderThickness = new Thickness(0);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references rather than fixed brushes, so the window picks up a theme change
        // while it is open.
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        SetResourceReference(TitleBarForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(ResizeBorderBrushProperty, "BorderBrush");

        var grid = BankAccountDialog.FormGrid();
        // Status codes (E = aktif, H = pasif, as stored in AktifPasif) are mapped
        // case-insensitively to "Aktif" or "Pasif"; any other value is shown as stored, and an
        // empty value becomes "-".
        var status = Text(row, "AP");
        // The order of this array is the on-screen order, because the loop uses each entry's index
        // as its grid row.
        var items = new[]
        {
            ("TC No", Text(row, "TC")),
            ("Ad Soyad", Text(row, "AdSoyad")),
            ("Durum", status is "E" or "e" or "Aktif" ? "Aktif" : status is "H" or "h" or "Pasif" ? "Pasif" : status),
            ("Sicil No", Text(row, "SICILNO")),
            ("İşyeri Kodu", Text(row, "ISYERI")),
            ("İşyeri Adı", Text(row, "IsyeriAdi")),
            ("KYK", Text(row, "KYK")),
            ("İşe Giriş", Date(row, "IseGirisTarihi")),
            ("İşten Ayrılış", Date(row, "IstenAyrilisTarihi")),
            ("Kaynak", Text(row, "Kaynak")),
        };
        // Each pass appends one Auto-height row and puts the label in column 0 and the value in
        // column 1 of row i.
        for (var i = 0; i < items.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = SingleTextEditDialog.Label(items[i].Item1);
            Grid.SetRow(label, i);
            grid.Children.Add(label);
            // Wrapping keeps a long value such as a workplace name inside the fixed 520-pixel
            // width, and the window grows taller instead.
            var value = new TextBlock { Text = string.IsNullOrWhiteSpace(items[i].Item2) ? "-" : items[i].Item2, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            value.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }
        // Closing without setting DialogResult means a ShowDialog call returns false.
        var close = ModulePageBase.ActionButton("×", "Kapat"); close.Click += (_, _) => Close();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(close);
        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "DialogBackgroundBrush");
        stack.Children.Add(grid); stack.Children.Add(actions);
        Content = stack;
    }

    /// <summary>
    /// Returns the cell text trimmed, or an empty string when the column is absent or the cell is
    /// DBNull; for example "  12345 " becomes "12345".
    /// </summary>
    static string Text(DataRow row, string col) => row.Table.Columns.Contains(col) && row[col] != DBNull.Value ? row[col].ToString()!.Trim() : string.Empty;
    /// <summary>
    /// A DateTime cell is formatted day.month.year with the Turkish culture, so 5 March shows as
    /// 05.03 followed by the four-digit year. Any other value falls back to Text, so a date stored
    /// as a string shows as stored, and an absent column becomes "-" in the grid.
    /// </summary>
    static string Date(DataRow row, string col) => row.Table.Columns.Contains(col) && row[col] is DateTime value ? value.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR")) : Text(row, col);
}
