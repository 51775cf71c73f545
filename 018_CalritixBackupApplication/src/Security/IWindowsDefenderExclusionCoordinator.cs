/*
 * Ensures Windows Defender exclusions, optionally adding one extra folder.
 */
namespace Calritix.Backup.Application.Security;

public interface IWindowsDefenderExclusionCoordinator
{
    Task EnsureExclusionsAsync(string? additionalFolder = null, CancellationToken cancellationToken = default);
}
