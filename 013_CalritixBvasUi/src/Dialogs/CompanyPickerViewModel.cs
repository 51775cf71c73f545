/*
 * Keeps the list of companies to choose from and the current selection. It raises CloseRequested
 * with the selection on confirm, or null on cancel, and the dialog uses that to close.
 */
using System.Collections.ObjectModel;
using Calritix.Bvas.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>Birden fazla şirket varken hangisiyle devam edileceğini soran pencerenin ViewModel'i.</summary>
public partial class CompanyPickerViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title = "Şirket Seç";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private Company? _selectedCompany;

    [ObservableProperty]
    private bool _allowCancel;

    public ObservableCollection<Company> Companies { get; } = [];

    /// <summary>Confirmed(company) veya Cancelled(null).</summary>
    public event Action<Company?>? CloseRequested;

    public void LoadFrom(IReadOnlyList<Company> companies, Company? preselected = null)
    {
        // The list is replaced rather than appended to, so repeated loads do not stack entries.
        Companies.Clear();
        foreach (var c in companies)
            Companies.Add(c);
        // With no preselection the first company is chosen. An empty list leaves the selection
        // null, which keeps Confirm disabled.
        SelectedCompany = preselected ?? Companies.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() => CloseRequested?.Invoke(SelectedCompany);

    /// <summary>
    /// Re-evaluated whenever SelectedCompany changes, through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanConfirm() => SelectedCompany is not null;

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(null);
}
