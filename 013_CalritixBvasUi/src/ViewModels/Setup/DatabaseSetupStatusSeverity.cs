namespace Calritix.Bvas.Ui.ViewModels.Setup;

/// <summary>
/// Colour of the status line on the database setup window.
/// </summary>
public enum DatabaseSetupStatusSeverity
{
    Neutral,
    Success,
    Error
}
