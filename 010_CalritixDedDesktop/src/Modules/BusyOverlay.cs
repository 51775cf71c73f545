/*
 * Builds a dimmed overlay that covers its area and holds a card with a rotating clock glyph and a
 * message line. Build must run first, and its returned element must be placed in the visual tree.
 * Show and Hide then change only the message text and the grid's visibility, so the overlay stays
 * collapsed until Show is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Calritix.Ded.Domain.Common;

namespace Calritix.Ded.Desktop.Modules;

internal sealed class BusyOverlay
{
    private readonly Grid _overlayGrid = new();
    private readonly TextBlock _overlayMessage = new();

    public UIElement Build()
    {
        _overlayGrid.Children.Clear();

        _overlayMessage.FontSize = 15;
        _overlayMessage.FontWeight = FontWeights.Medium;
        _overlayMessage.HorizontalAlignment = HorizontalAlignment.Center;
        _overlayMessage.TextAlignment = TextAlignment.Center;
        _overlayMessage.Margin = new Thickness(0, 12, 0, 0);
        // SetResourceReference binds the brush dynamically, so the text follows later changes to
        // the theme resources.
        _overlayMessage.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");

        // RenderTransformOrigin at 0.5, 0.5 makes the rotation below turn the glyph about its
        // centre instead of its top-left corner.
        var spinner = new TextBlock { Text = "🕒", FontSize = 38, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Point(0.5, 0.5) };
        spinner.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

        var rotate = new RotateTransform();
        spinner.RenderTransform = rotate;

        // One full turn from 0 to 360 degrees every 1.2 seconds, repeated forever.
        var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        rotate.BeginAnimation(RotateTransform.AngleProperty, anim);

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { spinner, _overlayMessage }
        };

        var messageCard = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(36, 28, 36, 28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack,
            BorderThickness = new Thickness(1)
        };
        messageCard.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        messageCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        // An alpha of 120 out of 255 is roughly 47 percent opaque black, which dims the content
        // behind without hiding it.
        _overlayGrid.Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0));
        _overlayGrid.Visibility = Visibility.Collapsed;
        _overlayGrid.Children.Add(messageCard);
        // With a non-null background and hit testing on, the visible grid catches the mouse input
        // meant for controls underneath; when collapsed it catches none.
        _overlayGrid.IsHitTestVisible = true;

        return _overlayGrid;
    }

    public void Show(string message)
    {
        _overlayMessage.Text = message;
        _overlayGrid.Visibility = Visibility.Visible;
    }

    public void Hide() => _overlayGrid.Visibility = Visibility.Collapsed;
}
