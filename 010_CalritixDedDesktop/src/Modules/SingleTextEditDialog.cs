/*
 * Shows a modal editor for one text value, labelled with the given title and pre-filled with the
 * given text. Save stores the trimmed text in Value and closes with DialogResult true, but only
 * for non-blank input. Cancel closes with false and leaves Value unchanged. Two internal static
 * helpers build themed UI for other dialogs. DialogShell wraps content under a 48-high title row
 * inside a bordered surface. Label makes a plain themed caption.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Ded.Desktop.Modules;

public sealed class SingleTextEditDialog : Syncfusion.Windows.Shared.ChromelessWindow
{
    private readonly Syncfusion.Windows.Controls.Input.SfTextBoxExt _textBox = new();

    /// <summary>
    /// Changes only on a successful save, so after a cancel it stays empty rather than holding the
    /// initial text.
    /// </summary>
    public string Value { get; private set; } = string.Empty;

    public SingleTextEditDialog(string title, string value)
    {
        Title = title;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/appico.ico"));
        Width = 520;
        Height = 265;
        ResizeMode = ResizeMode.NoResize;
        ShowTitle = true;
        TitleBarHeight = 38;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        CloseButtonTemplate = DialogChrome.CloseButtonTemplate();
        CornerRadius = new CornerRadius(0);
        ResizeBorderThickness = new Thickness(0);
        BorderThickness = new Thickness(0);
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        SetResourceReference(TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        SetResourceReference(TitleBarForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(ResizeBorderBrushProperty, "BorderBrush");
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");

        // The incoming value only seeds the text box; Value is not set from it.
        _textBox.Text = value;
        // These are the inherited Control dependency properties, which also apply to the text box
        // because it is a Control.
        _textBox.SetResourceReference(BackgroundProperty, "ControlBackgroundBrush");
        _textBox.SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        _textBox.SetResourceReference(BorderBrushProperty, "ControlBorderBrush");

        var saveButton = ModulePageBase.ActionButton("✓", "Kaydet");
        var cancelButton = ModulePageBase.ActionButton("×", "Vazgeç");
        // Blank or whitespace-only text makes Save do nothing, with no message and the dialog left
        // open. For example, "  abc " becomes Value "abc".
        saveButton.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(_textBox.Text)) { Value = _textBox.Text.Trim(); DialogResult = true; } };
        cancelButton.Click += (_, _) => DialogResult = false;

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(saveButton);
        actions.Children.Add(cancelButton);

        var content = new StackPanel { Margin = new Thickness(24) };
        content.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "DialogBackgroundBrush");
        content.Children.Add(Label(title));
        content.Children.Add(_textBox);
        content.Children.Add(actions);
        Content = content;
    }


    internal static Border DialogShell(string title, UIElement content)
    {
        _ = System.Windows.Application.Current.Resources;
        var titleBlock = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0), FontWeight = FontWeights.SemiBold };
        titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        var titleBar = new Grid { Height = 48 };
        titleBar.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "HeaderBackgroundBrush");
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        // The second, 48-wide column stays empty here, and the title sits in the first column,
        // which takes the remaining width.
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(48) });
        titleBar.Children.Add(titleBlock);
        var shell = new Grid();
        shell.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "DialogBackgroundBrush");
        shell.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        shell.Children.Add(titleBar);
        // Row 1 has star height, so the content fills whatever the auto-sized title row leaves.
        Grid.SetRow(content, 1);
        shell.Children.Add(content);
        // The caller receives this border, which adds a 12-unit outer margin and a 1-unit themed
        // frame around the shell.
        var surface = new Border { Margin = new Thickness(12), BorderThickness = new Thickness(1), Child = shell };
        surface.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        surface.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return surface;
    }

    /// <summary>
    /// Unlike the dialog's own caption styling elsewhere, this label uses the default font weight
    /// with a 6-unit bottom gap.
    /// </summary>
    internal static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 6) };
        label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        return label;
    }
}
