// Stand-in for Syncfusion WPF (Syncfusion.Windows.Shared.ChromelessWindow), which is not available here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Syncfusion.Windows.Shared;

/// <summary>Window drawing its own title bar (icon, title, minimize/maximize/close buttons) through <see cref="WindowChrome"/>.</summary>
public class ChromelessWindow : Window
{
    public static readonly DependencyProperty TitleBarBackgroundProperty = DependencyProperty.Register(
        nameof(TitleBarBackground), typeof(Brush), typeof(ChromelessWindow), new FrameworkPropertyMetadata(Brushes.Transparent));

    public static readonly DependencyProperty TitleBarForegroundProperty = DependencyProperty.Register(
        nameof(TitleBarForeground), typeof(Brush), typeof(ChromelessWindow), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush));

    public static readonly DependencyProperty ResizeBorderBrushProperty = DependencyProperty.Register(
        nameof(ResizeBorderBrush), typeof(Brush), typeof(ChromelessWindow), new FrameworkPropertyMetadata(SystemColors.ActiveBorderBrush));

    public static readonly DependencyProperty TitleBarHeightProperty = DependencyProperty.Register(
        nameof(TitleBarHeight), typeof(double), typeof(ChromelessWindow), new FrameworkPropertyMetadata(32.0, OnChromeChanged));

    public static readonly DependencyProperty ResizeBorderThicknessProperty = DependencyProperty.Register(
        nameof(ResizeBorderThickness), typeof(Thickness), typeof(ChromelessWindow), new FrameworkPropertyMetadata(new Thickness(4), OnChromeChanged));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(ChromelessWindow), new FrameworkPropertyMetadata(default(CornerRadius), OnChromeChanged));

    public static readonly DependencyProperty ShowTitleProperty = RegisterFlag(nameof(ShowTitle));
    public static readonly DependencyProperty ShowIconProperty = RegisterFlag(nameof(ShowIcon));
    public static readonly DependencyProperty ShowMaximizeButtonProperty = RegisterFlag(nameof(ShowMaximizeButton));
    public static readonly DependencyProperty ShowMinimizeButtonProperty = RegisterFlag(nameof(ShowMinimizeButton));

    public static readonly DependencyProperty CloseButtonTemplateProperty = DependencyProperty.Register(
        nameof(CloseButtonTemplate), typeof(ControlTemplate), typeof(ChromelessWindow), new FrameworkPropertyMetadata(null, OnButtonsChanged));

    private FrameworkElement? _icon, _title;
    private Button? _minimizeButton, _maximizeButton, _closeButton;

    static ChromelessWindow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ChromelessWindow), new FrameworkPropertyMetadata(typeof(ChromelessWindow)));
        ResizeModeProperty.OverrideMetadata(typeof(ChromelessWindow), new FrameworkPropertyMetadata(ResizeMode.CanResize, OnButtonsChanged));
    }

    public ChromelessWindow()
    {
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (_, _) =>
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }));
        UpdateChrome();
    }

    public Brush TitleBarBackground { get => (Brush)GetValue(TitleBarBackgroundProperty); set => SetValue(TitleBarBackgroundProperty, value); }
    public Brush TitleBarForeground { get => (Brush)GetValue(TitleBarForegroundProperty); set => SetValue(TitleBarForegroundProperty, value); }
    public Brush ResizeBorderBrush { get => (Brush)GetValue(ResizeBorderBrushProperty); set => SetValue(ResizeBorderBrushProperty, value); }
    public double TitleBarHeight { get => (double)GetValue(TitleBarHeightProperty); set => SetValue(TitleBarHeightProperty, value); }
    public Thickness ResizeBorderThickness { get => (Thickness)GetValue(ResizeBorderThicknessProperty); set => SetValue(ResizeBorderThicknessProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public bool ShowTitle { get => (bool)GetValue(ShowTitleProperty); set => SetValue(ShowTitleProperty, value); }
    public bool ShowIcon { get => (bool)GetValue(ShowIconProperty); set => SetValue(ShowIconProperty, value); }
    public bool ShowMaximizeButton { get => (bool)GetValue(ShowMaximizeButtonProperty); set => SetValue(ShowMaximizeButtonProperty, value); }
    public bool ShowMinimizeButton { get => (bool)GetValue(ShowMinimizeButtonProperty); set => SetValue(ShowMinimizeButtonProperty, value); }
    public ControlTemplate? CloseButtonTemplate { get => (ControlTemplate?)GetValue(CloseButtonTemplateProperty); set => SetValue(CloseButtonTemplateProperty, value); }

    /// <summary>Same setting as <see cref="ShowMaximizeButton"/> under its other Syncfusion name.</summary>
    public bool ShowMaxRestoreButton { get => ShowMaximizeButton; set => ShowMaximizeButton = value; }

    /// <summary>Same setting as <see cref="ShowMinimizeButton"/> under its other Syncfusion name.</summary>
    public bool ShowMinButton { get => ShowMinimizeButton; set => ShowMinimizeButton = value; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _icon = GetTemplateChild("PART_Icon") as FrameworkElement;
        _title = GetTemplateChild("PART_Title") as FrameworkElement;
        _minimizeButton = GetTemplateChild("PART_MinimizeButton") as Button;
        _maximizeButton = GetTemplateChild("PART_MaximizeButton") as Button;
        _closeButton = GetTemplateChild("PART_CloseButton") as Button;
        UpdateButtons();
    }

    private static DependencyProperty RegisterFlag(string name) => DependencyProperty.Register(
        name, typeof(bool), typeof(ChromelessWindow), new FrameworkPropertyMetadata(true, OnButtonsChanged));

    private static void OnChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((ChromelessWindow)d).UpdateChrome();

    private static void OnButtonsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((ChromelessWindow)d).UpdateButtons();

    private void UpdateChrome() => WindowChrome.SetWindowChrome(this, new WindowChrome
    {
        CaptionHeight = TitleBarHeight,
        ResizeBorderThickness = ResizeBorderThickness,
        CornerRadius = CornerRadius,
        GlassFrameThickness = new Thickness(0),
        UseAeroCaptionButtons = false
    });

    private void UpdateButtons()
    {
        static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        if (_icon is not null) _icon.Visibility = Show(ShowIcon && Icon is not null);
        if (_title is not null) _title.Visibility = Show(ShowTitle);
        if (_minimizeButton is not null) _minimizeButton.Visibility = Show(ShowMinimizeButton && ResizeMode != ResizeMode.NoResize);
        if (_maximizeButton is not null)
            _maximizeButton.Visibility = Show(ShowMaximizeButton && ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip);
        if (_closeButton is not null && CloseButtonTemplate is not null) _closeButton.Template = CloseButtonTemplate;
    }
}
