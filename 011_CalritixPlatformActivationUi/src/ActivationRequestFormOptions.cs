/*
 * Immutable options naming a product's code, display name and optional logo.
 */
using System.Windows.Media;

namespace Calritix.Platform.Activation.Ui
{
    public sealed record ActivationRequestFormOptions(
        string ProductCode,
        string ProductDisplayName,
        ImageSource LogoImageSource = null);
}
