// Stand-in for Syncfusion WPF (Syncfusion.Windows.Tools.Controls wizard), which is not available here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Syncfusion.Windows.Tools.Controls;

/// <summary>Shows one <see cref="WizardPage"/> at a time above a <see cref="WizardNavigationArea"/> with Back/Next/Finish/Cancel.</summary>
public class WizardControl : Selector
{
    public static readonly RoutedCommand BackCommand = new(nameof(BackCommand), typeof(WizardControl));
    public static readonly RoutedCommand NextCommand = new(nameof(NextCommand), typeof(WizardControl));
    public static readonly RoutedCommand FinishCommand = new(nameof(FinishCommand), typeof(WizardControl));
    public static readonly RoutedCommand CancelCommand = new(nameof(CancelCommand), typeof(WizardControl));

    public static readonly RoutedEvent FinishEvent = EventManager.RegisterRoutedEvent(
        nameof(Finish), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardControl));

    public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent(
        nameof(Cancel), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardControl));

    public static readonly RoutedEvent SelectedPageChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(SelectedPageChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardControl));

    public static readonly DependencyProperty SelectedWizardPageProperty = DependencyProperty.Register(
        nameof(SelectedWizardPage), typeof(WizardPage), typeof(WizardControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((WizardControl)d).SelectedItem = e.NewValue));

    static WizardControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WizardControl), new FrameworkPropertyMetadata(typeof(WizardControl)));
    }

    public WizardControl()
    {
        CommandBindings.Add(new CommandBinding(BackCommand, (_, _) => Move(-1), (_, e) => e.CanExecute = SelectedIndex > 0));
        CommandBindings.Add(new CommandBinding(NextCommand, (_, _) => Move(1), (_, e) => e.CanExecute = SelectedIndex < Items.Count - 1));
        CommandBindings.Add(new CommandBinding(FinishCommand, (_, _) => RaiseEvent(new RoutedEventArgs(FinishEvent, this))));
        CommandBindings.Add(new CommandBinding(CancelCommand, (_, _) => RaiseEvent(new RoutedEventArgs(CancelEvent, this))));
    }

    public event RoutedEventHandler Finish { add => AddHandler(FinishEvent, value); remove => RemoveHandler(FinishEvent, value); }
    public event RoutedEventHandler Cancel { add => AddHandler(CancelEvent, value); remove => RemoveHandler(CancelEvent, value); }
    public event RoutedEventHandler SelectedPageChanged { add => AddHandler(SelectedPageChangedEvent, value); remove => RemoveHandler(SelectedPageChangedEvent, value); }

    public WizardPage? SelectedWizardPage { get => (WizardPage?)GetValue(SelectedWizardPageProperty); set => SetValue(SelectedWizardPageProperty, value); }

    protected override bool IsItemItsOwnContainerOverride(object item) => item is WizardPage;

    protected override DependencyObject GetContainerForItemOverride() => new WizardPage();

    protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        if (SelectedIndex < 0 && Items.Count > 0) SelectedIndex = 0;
        ShowSelectedPage();
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        SelectedWizardPage = SelectedItem as WizardPage;
        ShowSelectedPage();
        CommandManager.InvalidateRequerySuggested();
        RaiseEvent(new RoutedEventArgs(SelectedPageChangedEvent, this));
    }

    private void Move(int step)
    {
        var index = SelectedIndex + step;
        if (index >= 0 && index < Items.Count) SelectedIndex = index;
    }

    private void ShowSelectedPage()
    {
        foreach (var item in Items)
        {
            if (item is WizardPage page) page.Visibility = ReferenceEquals(page, SelectedItem) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

public class WizardPage : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(WizardPage), new FrameworkPropertyMetadata(string.Empty));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
}

/// <summary>The button row of a <see cref="WizardControl"/>; its template parts are Part_BackButton, Part_NextButton, Part_FinishButton and Part_CancelButton.</summary>
public class WizardNavigationArea : Control
{
    static WizardNavigationArea()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WizardNavigationArea), new FrameworkPropertyMetadata(typeof(WizardNavigationArea)));
    }
}
