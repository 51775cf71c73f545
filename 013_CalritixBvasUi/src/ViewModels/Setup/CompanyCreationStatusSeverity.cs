namespace Calritix.Bvas.Ui.ViewModels.Setup;

/// <summary>
/// Colour of the status line on the company creation wizard.
/// </summary>
public enum CompanyCreationStatusSeverity
{
    Neutral,
    Success,
    Error
}
