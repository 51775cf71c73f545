/*
 * Base for every settings class here, giving INotifyPropertyChanged through one helper that stores
 * a value and announces only real changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calritix.Bvas.Core.Settings;

public abstract class ObservableSettingsBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Default equality compares strings by content and classes without an Equals override by
        // reference.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
