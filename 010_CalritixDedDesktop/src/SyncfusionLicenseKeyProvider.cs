/*
 * Holds the Syncfusion license key as a compile-time string constant.
 */
namespace Calritix.Ded.Desktop;
internal static class SyncfusionLicenseKeyProvider
{
    public const string Value = "YOUR_SYNCFUSION_LICENSE_KEY";
}
