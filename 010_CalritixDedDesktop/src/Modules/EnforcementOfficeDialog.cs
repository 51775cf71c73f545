/*
 * Edits an office record with five text fields: name, city, phone, e-mail and contact person. When
 * a row is passed, the fields are prefilled from it; with null they start empty. Kaydet copies the
 * trimmed field texts into the public properties and closes the dialog with a true result only
 * when the name is not blank. The caller reads the properties after ShowDialog returns true. The
 * static FormGrid and AddRow helpers lay out the label and editor rows and are internal, so other
 * dialogs can reuse them.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Syncfusion.Windows.Controls.Input;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Ded.Desktop.Modules;

public sealed class EnforcementOfficeDialog : ChromelessWindow
{
    private readonly SfTextBoxExt _name = new();
    private readonly SfTextBoxExt _city = new();
    private readonly SfTextBoxExt _phone = new();
    private readonly SfTextBoxExt _email = new();
    private readonly SfTextBoxExt _contact = new();

    /// <summary>
    /// These stay empty until Kaydet is clicked, so they only hold user input once ShowDialog has
    /// returned true.
    /// </summary>
    public string OfficeName { get; private set; } = string.Empty;
    public string City { get; private set; } = string.Empty;
    public string Phone { get; private set; } = string.Empty;
    public string Email { get; private set; } = string.Empty;
    public string ContactPerson { get; private set; } = string.Empty;

    public EnforcementOfficeDialog(DataRowView? row)
    {
        Title = "İcra Dairesi";
        Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/appico.ico"));
        Width = 640;
        Height = 420;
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
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        SetResourceReference(TitleBarForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(ResizeBorderBrushProperty, "BorderBrush");

        ApplyBrushes(_name); ApplyBrushes(_city); ApplyBrushes(_phone); ApplyBrushes(_email); ApplyBrushes(_contact);
        // Unlike the optional columns below, IcraDai is read without a Contains check, so the
        // passed row must have that column or the indexer throws.
        if (row != null)
        {
            // A DBNull cell converts to an empty string, so a null value leaves the field blank.
            _name.Text = row["IcraDai"].ToString();
            if (row.Row.Table.Columns.Contains("Sehir")) _city.Text = row["Sehir"].ToString();
            if (row.Row.Table.Columns.Contains("Telefon")) _phone.Text = row["Telefon"].ToString();
            if (row.Row.Table.Columns.Contains("EPosta")) _email.Text = row["EPosta"].ToString();
            if (row.Row.Table.Columns.Contains("KontaktKisi")) _contact.Text = row["KontaktKisi"].ToString();
        }

        var save = ModulePageBase.ActionButton("✓", "Kaydet");
        var cancel = ModulePageBase.ActionButton("×", "Vazgeç");
        // The properties are written before the name check, so a save with a blank name still
        // updates them while the dialog stays open.
        save.Click += (_, _) =>
        {
            OfficeName = _name.Text?.Trim() ?? string.Empty;
            City = _city.Text?.Trim() ?? string.Empty;
            Phone = _phone.Text?.Trim() ?? string.Empty;
            Email = _email.Text?.Trim() ?? string.Empty;
            ContactPerson = _contact.Text?.Trim() ?? string.Empty;
            // With a blank or whitespace name nothing happens and no message is shown. Setting
            // DialogResult closes the window, which requires it to have been opened with
            // ShowDialog.
            if (!string.IsNullOrWhiteSpace(_name.Text)) DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;

        // Row indexes 0–4 set the on-screen order. AddRow creates the row definitions these
        // indexes need.
        var grid = FormGrid();
        AddRow(grid, 0, "İcra Dairesi", _name);
        AddRow(grid, 1, "Şehir", _city);
        AddRow(grid, 2, "Telefon", _phone);
        AddRow(grid, 3, "E-Posta", _email);
        AddRow(grid, 4, "Kontakt Kişi", _contact);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(save); actions.Children.Add(cancel);
        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "DialogBackgroundBrush");
        stack.Children.Add(grid); stack.Children.Add(actions);
        Content = stack;
    }

    /// <summary>
    /// Dynamic references keep the editors in step with the current theme's control brushes.
    /// </summary>
    private static void ApplyBrushes(Control control)
    {
        control.SetResourceReference(BackgroundProperty, "ControlBackgroundBrush");
        control.SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        control.SetResourceReference(BorderBrushProperty, "ControlBorderBrush");
    }
    /// <summary>
    /// Three columns: a 150-pixel label column, a star column that takes the remaining width for
    /// the editor, and a trailing Auto column.
    /// </summary>
    internal static Grid FormGrid()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        return grid;
    }
    /// <summary>
    /// Adds Auto rows until the index exists, so rows can be placed in any order; calling this with
    /// row 3 on an empty grid adds four rows. The editor's Height and Margin are overwritten to 34
    /// and a right/bottom gap, replacing any values the caller set.
    /// </summary>
    internal static void AddRow(Grid grid, int row, string label, Control editor)
    {
        while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = SingleTextEditDialog.Label(label); text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(text, row); grid.Children.Add(text);
        editor.Height = 34; editor.Margin = new Thickness(0, 0, 8, 12);
        Grid.SetRow(editor, row); Grid.SetColumn(editor, 1); grid.Children.Add(editor);
    }
}
