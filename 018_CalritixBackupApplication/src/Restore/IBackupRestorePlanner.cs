/*
 * Turns a downloaded artefact into a restore plan: the request's four values, carried over, plus
 * an ordered list of step texts.
 */
namespace Calritix.Backup.Application.Restore;

public sealed record BackupRestorePlanRequest(string ObjectKey, string DownloadedFilePath, string SourceName, string TargetName);

public sealed record BackupRestorePlan(string ObjectKey, string DownloadedFilePath, string SourceName, string TargetName, IReadOnlyList<string> Steps);

public interface IBackupRestorePlanner
{
    BackupRestorePlan CreatePlan(BackupRestorePlanRequest request);
}
