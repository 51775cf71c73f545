/*
 * Holds the rows shown in the database coverage dialog: databases that are missing, with the jobs
 * they affect, and newly found databases.
 */
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.Databases;

public sealed record MissingDatabaseRow(string SourceName, string DatabasesText, string AffectedJobsText);

public sealed record NewDatabaseRow(string SourceName, string DatabasesText);

public sealed class DatabaseCoverageDetailsViewModel : ViewModelBase
{
    public IReadOnlyList<MissingDatabaseRow> MissingRows { get; set; } = [];
    public IReadOnlyList<NewDatabaseRow> NewDatabaseRows { get; set; } = [];
    /// <summary>
    /// Both flags are computed from whichever list is currently assigned, so an empty list hides
    /// its section.
    /// </summary>
    public bool HasMissingRows => MissingRows.Count > 0;
    public bool HasNewDatabaseRows => NewDatabaseRows.Count > 0;
    /// <summary>
    /// Shows "-" until a last-check time is assigned.
    /// </summary>
    public string LastCheckedText { get; set; } = "-";
}
