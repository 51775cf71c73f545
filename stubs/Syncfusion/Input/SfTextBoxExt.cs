// Stand-in for Syncfusion WPF (Syncfusion.Windows.Controls.Input), which is not available here.
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Syncfusion.Windows.Controls.Input;

public enum AutoCompleteMode { None, Suggest }

public enum SuggestionMode { StartsWith, Contains, Custom }

/// <summary>
/// Text box with auto-complete: typing lists the matching items of <see cref="AutoCompleteSource"/> below the box; picking
/// one sets <see cref="SelectedItem"/> (and <see cref="SelectedValue"/> through <see cref="ValueMemberPath"/>). Typing
/// over a picked item clears the selection.
/// </summary>
public class SfTextBoxExt : TextBox
{
    public delegate bool SuggestionPredicate<T>(string search, T item);

    public static readonly DependencyProperty AutoCompleteSourceProperty = DependencyProperty.Register(
        nameof(AutoCompleteSource), typeof(IEnumerable), typeof(SfTextBoxExt));

    public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
        nameof(SelectedItem), typeof(object), typeof(SfTextBoxExt),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

    public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(
        nameof(SelectedValue), typeof(object), typeof(SfTextBoxExt),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedValueChanged));

    private readonly ListBox _suggestions = new() { Focusable = false, MaxHeight = 240 };
    private readonly Popup _popup;
    private bool _updating;

    public SfTextBoxExt()
    {
        _popup = new Popup { Child = _suggestions, PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
        _suggestions.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(_suggestions, (DependencyObject)e.OriginalSource) is ListBoxItem item) Pick(item.Content);
        };
    }

    public IEnumerable? AutoCompleteSource { get => (IEnumerable?)GetValue(AutoCompleteSourceProperty); set => SetValue(AutoCompleteSourceProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public object? SelectedValue { get => GetValue(SelectedValueProperty); set => SetValue(SelectedValueProperty, value); }

    /// <summary>Used to match items when <see cref="SuggestionMode"/> is Custom.</summary>
    public SuggestionPredicate<object>? Filter { get; set; }

    /// <summary>Item property shown in the list and written into the box when picked.</summary>
    public string SearchItemPath { get; set; } = string.Empty;

    /// <summary>Item property that becomes <see cref="SelectedValue"/>; without it the item itself does.</summary>
    public string ValueMemberPath { get; set; } = string.Empty;

    public AutoCompleteMode AutoCompleteMode { get; set; } = AutoCompleteMode.Suggest;
    public SuggestionMode SuggestionMode { get; set; } = SuggestionMode.StartsWith;

    /// <summary>Raised after <see cref="SelectedItem"/> changed; <c>e.NewValue</c> is the new item.</summary>
    public event PropertyChangedCallback? SelectedItemChanged;

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (_updating) return;

        if (SelectedItem is not null && !string.Equals(TextOf(SelectedItem), Text, StringComparison.Ordinal)) SelectedItem = null;
        if (AutoCompleteMode == AutoCompleteMode.None || !IsKeyboardFocusWithin) return;

        var matches = Matches(Text).ToList();
        _suggestions.DisplayMemberPath = SearchItemPath;
        _suggestions.ItemsSource = matches;
        _popup.MinWidth = ActualWidth;
        _popup.IsOpen = matches.Count > 0;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (!_popup.IsOpen) return;

        switch (e.Key)
        {
            case Key.Down:
                _suggestions.SelectedIndex = Math.Min(_suggestions.Items.Count - 1, _suggestions.SelectedIndex + 1);
                break;
            case Key.Up:
                _suggestions.SelectedIndex = Math.Max(0, _suggestions.SelectedIndex - 1);
                break;
            case Key.Enter when _suggestions.SelectedItem is not null:
                Pick(_suggestions.SelectedItem);
                break;
            case Key.Escape:
                _popup.IsOpen = false;
                break;
            default:
                return;
        }

        _suggestions.ScrollIntoView(_suggestions.SelectedItem);
        e.Handled = true;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        _popup.IsOpen = false;
    }

    private IEnumerable<object> Matches(string search)
    {
        if (AutoCompleteSource is null || string.IsNullOrEmpty(search)) return Enumerable.Empty<object>();
        var items = AutoCompleteSource.Cast<object>();
        return SuggestionMode switch
        {
            SuggestionMode.Custom when Filter is not null => items.Where(item => Filter(search, item)),
            SuggestionMode.Contains => items.Where(item => TextOf(item).Contains(search, StringComparison.CurrentCultureIgnoreCase)),
            _ => items.Where(item => TextOf(item).StartsWith(search, StringComparison.CurrentCultureIgnoreCase))
        };
    }

    private void Pick(object item)
    {
        _popup.IsOpen = false;
        ShowItem(item);
        SelectedItem = item;
    }

    private void ShowItem(object item)
    {
        _updating = true;
        try
        {
            Text = TextOf(item);
            CaretIndex = Text.Length;
        }
        finally
        {
            _updating = false;
        }
    }

    private string TextOf(object item) => Read(item, SearchItemPath)?.ToString() ?? string.Empty;

    private object? ValueOf(object? item) => item is null ? null : Read(item, ValueMemberPath);

    private static object? Read(object item, string path)
    {
        if (string.IsNullOrEmpty(path)) return item;
        var property = TypeDescriptor.GetProperties(item).Find(path, true);
        return property?.GetValue(item);
    }

    private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (SfTextBoxExt)d;
        box.SelectedValue = box.ValueOf(e.NewValue);
        box.SelectedItemChanged?.Invoke(d, e);
    }

    // A value set from code selects the item holding it and shows that item's text; a value no item holds is kept as is.
    private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (SfTextBoxExt)d;
        if (e.NewValue is null || Equals(box.ValueOf(box.SelectedItem), e.NewValue)) return;

        var match = box.AutoCompleteSource?.Cast<object>().FirstOrDefault(item => ValueEquals(box.ValueOf(item), e.NewValue));
        if (match is null) return;
        box.ShowItem(match);
        box.SelectedItem = match;
    }

    private static bool ValueEquals(object? a, object? b)
        => Equals(a, b) || (a is not null && b is not null && string.Equals(Convert.ToString(a), Convert.ToString(b), StringComparison.Ordinal));
}

public class SfGridSplitter : GridSplitter
{
}
