/*
 * Holds the state behind the import-source dialog: a file path, a company list and the selected
 * company. The service calls LoadCompanies before the dialog opens. Browse fills FilePath from the
 * file dialog service. Confirm and Cancel raise CloseRequested, which the dialog turns into its
 * Result. Changes to FilePath, SelectedCompany and ShowCompanySelector refresh whether
 * ConfirmCommand is enabled.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Ui.Services;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class ImportSourceViewModel : ObservableObject
{
    private readonly IFileDialogService _fileDialogService;
    private readonly string _fileFilter;
    private readonly string _fileDialogTitle;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string? filePath;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private Company? selectedCompany;

    [ObservableProperty]
    private bool showCompanySelector;

    public ObservableCollection<Company> Companies { get; } = [];
    public ImportSourceViewModel(IFileDialogService fileDialogService, string fileFilter, string title, string fileDialogTitle)
    {
        _fileDialogService = fileDialogService;
        _fileFilter = fileFilter;
        _fileDialogTitle = fileDialogTitle;
        Title = title;
    }

    public event Action<ImportSourceSelection?>? CloseRequested;

    public string FileName => string.IsNullOrEmpty(FilePath) ? string.Empty : System.IO.Path.GetFileName(FilePath);

    /// <summary>
    /// FileName is computed, so its change notice has to be raised by hand whenever FilePath
    /// changes.
    /// </summary>
    partial void OnFilePathChanged(string? value) => OnPropertyChanged(nameof(FileName));

    /// <summary>
    /// CanConfirm reads ShowCompanySelector, so the command is re-evaluated here when it changes.
    /// </summary>
    partial void OnShowCompanySelectorChanged(bool value) => ConfirmCommand.NotifyCanExecuteChanged();

    public void LoadCompanies(IReadOnlyList<Company> companies, int? preselectedCompanyId)
    {
        Companies.Clear();
        foreach (var company in companies)
        {
            Companies.Add(company);
        }

        // The selector shows only with two or more companies. With one company it stays hidden,
        // and that company is auto-selected below.
        ShowCompanySelector = Companies.Count > 1;
        var match = preselectedCompanyId.HasValue
            ? Companies.FirstOrDefault(c => c.Id == preselectedCompanyId.Value)
            : null;
        // Falls back to the first company when the preselected id is absent or not in the list. An
        // empty list leaves SelectedCompany null.
        SelectedCompany = match ?? Companies.FirstOrDefault();
    }

    [RelayCommand]
    private void Browse()
    {
        var selected = _fileDialogService.OpenFile(_fileFilter, _fileDialogTitle);
        // A blank or cancelled pick keeps the previous path.
        if (!string.IsNullOrWhiteSpace(selected))
        {
            FilePath = selected;
        }
    }

    private bool CanConfirm() => !string.IsNullOrWhiteSpace(FilePath) &&
                                 (!ShowCompanySelector || SelectedCompany is not null);

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            return;
        }

        // With no company at all, the selection carries company id 0 and a null name.
        var company = SelectedCompany ?? Companies.FirstOrDefault();
        CloseRequested?.Invoke(new ImportSourceSelection(FilePath, company?.Id ?? 0, company?.CompanyName));
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(null);
}
