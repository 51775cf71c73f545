namespace Calritix.Platform.Update.Ui;

/// <summary>
/// Host settings of the update check. <paramref name="resolveFeedBaseUrl"/> is called on every
/// check (the feed address comes from the provisioning file, which may change while the app runs);
/// <paramref name="confirmInstall"/> gets the prompt text and returns true when the user agrees to
/// download and install the new version.
/// </summary>
public sealed class UpdateCheckOptions(
    Func<string?> resolveFeedBaseUrl,
    Func<string, Task<bool>> confirmInstall)
{
    public Func<string?> ResolveFeedBaseUrl { get; } = resolveFeedBaseUrl;

    public Func<string, Task<bool>> ConfirmInstall { get; } = confirmInstall;
}
