using System.ComponentModel;

namespace Calritix.Backup.Ui.Settings;

/// <summary>
/// One selectable entry in the file-backup source picker. <see cref="IsSelected"/> raises
/// <see cref="PropertyChanged"/> when it changes.
/// </summary>
public sealed class FileSystemSourceSelection : INotifyPropertyChanged
{
    private bool isSelected;

    public FileSystemSourceSelection(string id, string name, bool isSelected)
    {
        Id = id;
        Name = name;
        // The field is set directly so construction raises no PropertyChanged.
        this.isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }

    public string Name { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Assigning the same value raises no event, so bindings are not refreshed needlessly.
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
