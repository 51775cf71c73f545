using System.Diagnostics;
using Calritix.Backup.Application.Security;
using Calritix.Backup.Infrastructure;

namespace Calritix.Backup.Service;

/// <summary>
/// Adds the service's program and data folders (and a folder the UI names, such as its download
/// folder) to the Windows Defender exclusions with Add-MpPreference, which skips paths already
/// listed. Other systems have no Defender: nothing is done there.
/// </summary>
public sealed class WindowsDefenderExclusionCoordinator : IWindowsDefenderExclusionCoordinator
{
    private readonly BackupInfrastructureOptions options;
    private readonly ILogger<WindowsDefenderExclusionCoordinator> logger;

    public WindowsDefenderExclusionCoordinator(BackupInfrastructureOptions options, ILogger<WindowsDefenderExclusionCoordinator> logger)
    {
        this.options = options;
        this.logger = logger;
    }

    public async Task EnsureExclusionsAsync(string? additionalFolder = null, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Blank entries are dropped. Paths are made full, a trailing separator is trimmed, and
        // duplicates are removed case-insensitively, so "C:\Data\" and "c:\data" are passed once.
        var folders = new[] { AppContext.BaseDirectory, this.options.DataRoot, additionalFolder }
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(folder => Path.GetFullPath(folder!).TrimEnd(Path.DirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each path becomes a PowerShell single-quoted literal with inner quotes doubled: it's
        // becomes 'it''s'. This way $ and other characters in a path are not interpreted.
        var pathList = string.Join(",", folders.Select(folder => "'" + folder.Replace("'", "''") + "'"));

        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each item as one argument, so the -Command text with its spaces
        // arrives whole.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", $"Add-MpPreference -ExclusionPath @({pathList})" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("PowerShell başlatılamadı.");
        // stderr is read while stdout is being drained, so neither pipe can fill up and stall the
        // child before it exits.
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        // A non-zero exit or any text on stderr counts as failure. The pipe dispatcher turns the
        // exception into a Failed answer.
        if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error))
        {
            throw new InvalidOperationException("Windows Defender istisnaları eklenemedi: " + error.Trim());
        }

        this.logger.LogInformation("Windows Defender istisnaları güncel: {Folders}", string.Join("; ", folders));
    }
}
