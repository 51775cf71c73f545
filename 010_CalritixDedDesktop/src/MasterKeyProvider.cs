/*
 * Holds a master key value as a compile-time string constant.
 */
namespace Calritix.Ded.Desktop;

internal static class MasterKeyProvider
{
    public const string Value = "YOUR_MASTER_KEY";
}
