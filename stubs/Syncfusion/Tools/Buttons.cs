// Stand-in for Syncfusion WPF (Syncfusion.Windows.Tools.Controls buttons, combo box, tab control), which is not available here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Syncfusion.Windows.Tools.Controls;

public enum SizeMode { Normal, Small, Large }

public enum DropDirection { BottomLeft, BottomRight, TopLeft, TopRight, Left, Right }

public class ButtonAdv : Button
{
}

/// <summary>Button with <see cref="Label"/> and <see cref="IconTemplate"/> that opens its <see cref="ContentControl.Content"/> (a <see cref="DropDownMenuGroup"/>) below itself.</summary>
public class SplitButtonAdv : ContentControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(SplitButtonAdv), new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register(
        nameof(IconTemplate), typeof(DataTemplate), typeof(SplitButtonAdv));

    public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
        nameof(IsDropDownOpen), typeof(bool), typeof(SplitButtonAdv), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SizeModeProperty = DependencyProperty.Register(
        nameof(SizeMode), typeof(SizeMode), typeof(SplitButtonAdv), new FrameworkPropertyMetadata(SizeMode.Normal));

    public static readonly DependencyProperty DropDirectionProperty = DependencyProperty.Register(
        nameof(DropDirection), typeof(DropDirection), typeof(SplitButtonAdv), new FrameworkPropertyMetadata(DropDirection.BottomLeft));

    static SplitButtonAdv()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitButtonAdv), new FrameworkPropertyMetadata(typeof(SplitButtonAdv)));
    }

    public SplitButtonAdv()
    {
        // A clicked menu item closes the drop-down.
        AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((_, _) => IsDropDownOpen = false));
    }

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public DataTemplate? IconTemplate { get => (DataTemplate?)GetValue(IconTemplateProperty); set => SetValue(IconTemplateProperty, value); }
    public bool IsDropDownOpen { get => (bool)GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }
    public SizeMode SizeMode { get => (SizeMode)GetValue(SizeModeProperty); set => SetValue(SizeModeProperty, value); }
    public DropDirection DropDirection { get => (DropDirection)GetValue(DropDirectionProperty); set => SetValue(DropDirectionProperty, value); }
}

public class DropDownMenuGroup : ItemsControl
{
}

public class DropDownMenuItem : MenuItem
{
}

public class ComboBoxAdv : ComboBox
{
}

public class ComboBoxItemAdv : ComboBoxItem
{
}

/// <summary>Tab control whose tab strip is a <see cref="TabLayoutPanel"/>.</summary>
public class TabControlExt : TabControl
{
    static TabControlExt()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TabControlExt), new FrameworkPropertyMetadata(typeof(TabControlExt)));
    }
}

/// <summary>The panel holding the tab headers of a <see cref="TabControlExt"/>.</summary>
public class TabLayoutPanel : TabPanel
{
}
