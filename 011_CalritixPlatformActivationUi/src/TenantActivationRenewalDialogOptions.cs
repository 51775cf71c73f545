/*
 * Settings for the renewal dialog: icon, title bar brush resource key, and icon visibility.
 */
using System.Windows.Media;

namespace Calritix.Platform.Activation.Ui;

public sealed record TenantActivationRenewalDialogOptions(ImageSource Icon, string TitleBarBrushResourceKey, bool ShowIcon = true);
