/*
 * Turns a saved database source summary into display text for one list row, and passes the id,
 * name and enabled state to the base view model.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Platform.Common.Localization;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class DatabaseSourceRowViewModel : ConfigurationStatusViewModel
{
    public DatabaseSourceRowViewModel(DatabaseSourceSummary summary)
        : base(summary.Id, summary.Name, summary.IsEnabled)
    {
        ProviderText = summary.Provider.GetDisplayName();
        Server = string.IsNullOrWhiteSpace(summary.Server) ? "-" : summary.Server;
        // A blank server or an empty name list shows as "-"; otherwise the names are joined with
        // ", ".
        DatabaseNames = summary.DatabaseNames.Count == 0 ? "-" : string.Join(", ", summary.DatabaseNames);
    }

    public string ProviderText { get; }
    public string Server { get; }
    public string DatabaseNames { get; }
}
