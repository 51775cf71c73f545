// Stand-in for Syncfusion WPF (Syncfusion.Windows.Shared.DoubleTextBox), which is not available here.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Shared;

/// <summary>Numeric text box: the typed text is parsed into <see cref="Value"/> and a set value is shown formatted.</summary>
public class DoubleTextBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(DoubleTextBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
        nameof(MinValue), typeof(double), typeof(DoubleTextBox), new FrameworkPropertyMetadata(double.MinValue, OnLimitChanged));

    public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
        nameof(MaxValue), typeof(double), typeof(DoubleTextBox), new FrameworkPropertyMetadata(double.MaxValue, OnLimitChanged));

    public static readonly DependencyProperty NumberDecimalDigitsProperty = DependencyProperty.Register(
        nameof(NumberDecimalDigits), typeof(int), typeof(DoubleTextBox), new FrameworkPropertyMetadata(2, (d, _) => ((DoubleTextBox)d).ShowValue()));

    public static readonly DependencyProperty ShowSpinButtonProperty = DependencyProperty.Register(
        nameof(ShowSpinButton), typeof(bool), typeof(DoubleTextBox), new FrameworkPropertyMetadata(false));

    private bool _typing;

    /// <summary>Raised after <see cref="Value"/> changed, with the old and new value.</summary>
    public event PropertyChangedCallback? ValueChanged;

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double MinValue { get => (double)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
    public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
    public int NumberDecimalDigits { get => (int)GetValue(NumberDecimalDigitsProperty); set => SetValue(NumberDecimalDigitsProperty, value); }

    /// <summary>Kept for callers; this stand-in draws no spin buttons.</summary>
    public bool ShowSpinButton { get => (bool)GetValue(ShowSpinButtonProperty); set => SetValue(ShowSpinButtonProperty, value); }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (_typing) return;

        _typing = true;
        try
        {
            if (string.IsNullOrWhiteSpace(Text)) Value = null;
            else if (double.TryParse(Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed)) Value = parsed;
        }
        finally
        {
            _typing = false;
        }
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        Value = Clamp(Value);
        ShowValue();
    }

    private double? Clamp(double? value) => value is null ? null : Math.Min(MaxValue, Math.Max(MinValue, value.Value));

    private void ShowValue()
    {
        if (_typing) return;
        _typing = true;
        try
        {
            Text = Value?.ToString("N" + Math.Max(0, NumberDecimalDigits), CultureInfo.CurrentCulture) ?? string.Empty;
        }
        finally
        {
            _typing = false;
        }
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (DoubleTextBox)d;
        box.ShowValue();
        box.ValueChanged?.Invoke(d, e);
    }

    private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (DoubleTextBox)d;
        if (!box.IsKeyboardFocusWithin && box.Value is not null) box.Value = box.Clamp(box.Value);
    }
}
