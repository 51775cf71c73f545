/*
 * Describes one database backup file: its path, size, creation time and origin.
 */
namespace Calritix.Backup.Application.Databases.Operations;

public sealed record DatabaseBackupResult(string FilePath, long SizeBytes, DateTimeOffset CreatedAt, string SourceName, string DatabaseName);
