using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Syncfusion.Windows.Shared;

namespace Calritix.Ded.Desktop.Modules;

/// <summary>
/// Shared look of the code-built dialogs: the title-bar close button and the themed input boxes.
/// </summary>
internal static class DialogChrome
{
    /// <summary>
    /// A flat "×" close button that turns red under the mouse. A new template per call, since each
    /// window takes its own.
    /// </summary>
    public static ControlTemplate CloseButtonTemplate() => (ControlTemplate)XamlReader.Parse(
        """
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                         TargetType="Button">
            <Border x:Name="Bd" Background="Transparent" Width="46" SnapsToDevicePixels="True">
                <Path x:Name="Glyph" Width="10" Height="10" Stretch="Uniform" StrokeThickness="1.2"
                      Stroke="{DynamicResource PrimaryTextBrush}"
                      Data="M0,0 L10,10 M10,0 L0,10"
                      HorizontalAlignment="Center" VerticalAlignment="Center" />
            </Border>
            <ControlTemplate.Triggers>
                <Trigger Property="IsMouseOver" Value="True">
                    <Setter TargetName="Bd" Property="Background" Value="{DynamicResource DangerBrush}" />
                    <Setter TargetName="Glyph" Property="Stroke" Value="White" />
                </Trigger>
            </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>
    /// The fixed, themed look of a code-built dialog window: app icon, no resize, title bar without
    /// minimize/maximize, the flat close button, centred on its owner.
    /// </summary>
    public static void ApplyWindowLook(ChromelessWindow window, double titleBarHeight)
    {
        window.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/appico.ico"));
        window.ResizeMode = ResizeMode.NoResize;
        window.ShowTitle = true;
        window.TitleBarHeight = titleBarHeight;
        window.ShowMinimizeButton = false;
        window.ShowMaximizeButton = false;
        window.CloseButtonTemplate = CloseButtonTemplate();
        window.CornerRadius = new CornerRadius(0);
        window.ResizeBorderThickness = new Thickness(0);
        window.BorderThickness = new Thickness(0);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.SetResourceReference(Control.BackgroundProperty, "DialogBackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        window.SetResourceReference(ChromelessWindow.TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        window.SetResourceReference(ChromelessWindow.TitleBarForegroundProperty, "PrimaryTextBrush");
        window.SetResourceReference(ChromelessWindow.ResizeBorderBrushProperty, "BorderBrush");
    }

    public static TextBox DialogTextBox(double height)
    {
        var box = new TextBox();
        ApplyInputLook(box, height);
        return box;
    }

    public static PasswordBox DialogPasswordBox(double height)
    {
        var box = new PasswordBox();
        ApplyInputLook(box, height);
        return box;
    }

    private static void ApplyInputLook(Control control, double height)
    {
        control.Height = height;
        control.Padding = new Thickness(10, 0, 10, 0);
        control.VerticalContentAlignment = VerticalAlignment.Center;
        control.BorderThickness = new Thickness(1);
        control.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        control.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        control.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
    }
}
