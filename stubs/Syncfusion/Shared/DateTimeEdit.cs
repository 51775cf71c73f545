// Stand-in for Syncfusion WPF (Syncfusion.Windows.Shared.DateTimeEdit), which is not available here.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Shared;

public enum DateTimePattern { ShortDate, LongDate }

/// <summary>Date editor on <see cref="DatePicker"/>: <see cref="DateTime"/> follows the picked date, <see cref="Pattern"/> its display format.</summary>
public class DateTimeEdit : DatePicker
{
    public static readonly DependencyProperty DateTimeProperty = DependencyProperty.Register(
        nameof(DateTime), typeof(DateTime?), typeof(DateTimeEdit),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((DateTimeEdit)d).SelectedDate = (DateTime?)e.NewValue));

    public static readonly DependencyProperty PatternProperty = DependencyProperty.Register(
        nameof(Pattern), typeof(DateTimePattern), typeof(DateTimeEdit),
        new FrameworkPropertyMetadata(DateTimePattern.ShortDate,
            (d, e) => ((DateTimeEdit)d).SelectedDateFormat = (DateTimePattern)e.NewValue == DateTimePattern.LongDate ? DatePickerFormat.Long : DatePickerFormat.Short));

    public DateTime? DateTime { get => (DateTime?)GetValue(DateTimeProperty); set => SetValue(DateTimeProperty, value); }

    public DateTimePattern Pattern { get => (DateTimePattern)GetValue(PatternProperty); set => SetValue(PatternProperty, value); }

    protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectedDateChanged(e);
        // Keep the time of day already held when only the date was picked.
        var picked = SelectedDate;
        if (picked is { } date && DateTime is { } current) picked = date.Date + current.TimeOfDay;
        if (!Equals(DateTime, picked)) DateTime = picked;
    }
}
