/*
 * Selectable storage target with a fixed id and name; only IsSelected can change, and its setter
 * notifies only when the value actually differs.
 */
using System.ComponentModel;

namespace Calritix.Backup.Ui.Settings;

/// <summary>
/// Seçilebilir bir depolama hedefi; seçim durumu değiştiğinde bildirim yapar.
/// </summary>
public sealed class StorageTargetSelection : INotifyPropertyChanged
{
    private bool isSelected;

    public StorageTargetSelection(string id, string name, bool isSelected)
    {
        Id = id;
        Name = name;
        // Assigning the field directly sets the initial state without raising PropertyChanged.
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
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
