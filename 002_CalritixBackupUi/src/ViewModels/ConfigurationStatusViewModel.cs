/*
 * Base for configuration rows holding an id, a name and an enabled flag, with a status text kept
 * in step with the flag; only derived types can change the flag, and each change the setter
 * reports rewrites StatusText.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public abstract class ConfigurationStatusViewModel : ViewModelBase
{
    private bool isEnabled;
    private string statusText = "Pasif";

    protected ConfigurationStatusViewModel(string id, string name, bool isEnabled)
    {
        Id = id;
        Name = name;
        IsEnabled = isEnabled;
        // Set directly so the text is right even when the setter above reports no change.
        StatusText = isEnabled ? "Aktif" : "Pasif";
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsEnabled
    {
        get => isEnabled;
        protected set
        {
            if (SetProperty(ref isEnabled, value))
            {
                StatusText = value ? "Aktif" : "Pasif";
            }
        }
    }
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
}
