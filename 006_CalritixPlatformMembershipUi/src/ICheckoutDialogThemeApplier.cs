using System.Windows;

namespace Calritix.Platform.Membership.Ui;

/// <summary>
/// Ödeme penceresine host uygulamasının belirlediği temayı uygular; böylece
/// bu paket host temasına doğrudan bağımlı olmaz.
/// </summary>
public interface ICheckoutDialogThemeApplier
{
    /// <summary>
    /// <paramref name="dialog"/> gösterilmeden önce temasını ve stilini uygular.
    /// </summary>
    void Apply(Window dialog);
}
