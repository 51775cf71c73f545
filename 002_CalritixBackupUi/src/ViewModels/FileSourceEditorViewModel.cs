/*
 * Backs the dialog that creates or edits a file backup source: included files and folders, exclude
 * patterns and on/off options, turned into a save request by ToRequest. The constructor picks the
 * mode from whether a detail is passed, fills the backing fields directly and runs validation once
 * at the end. Include paths come from the dialog service's folder and file pickers, while exclude
 * patterns are typed in, and both lists skip duplicates. Each change to the include list
 * re-announces CanProceedFromStep1 and re-runs validation, since both depend on its count. A small
 * row type also turns a source summary into read-only grid text.
 */
using System.Collections.ObjectModel;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class FileSourceEditorViewModel : ValidatableViewModelBase
{
    private readonly IConfigurationEditorDialogService dialogService;
    /// <summary>
    /// Each selection enables its remove command, and each remove clears its selection afterwards.
    /// </summary>
    private string? selectedIncludePath;
    private string? selectedExcludePattern;
    private bool followSymlinks;
    private bool encrypt;
    private string name = string.Empty;
    private string newExcludePatternText = string.Empty;
    private bool preserveEmptyDirectories = true;
    private bool compress = true;
    /// <summary>
    /// Overwritten only in edit mode, so a new source starts enabled.
    /// </summary>
    private bool isEnabled = true;

    public ObservableCollection<string> IncludePathItems { get; } = new();
    public ObservableCollection<string> ExcludePatternItems { get; } = new();

    /// <summary>
    /// Seeded only into new sources; an edited source keeps exactly the patterns stored in its
    /// detail.
    /// </summary>
    private static readonly string[] DefaultExcludePatterns =
    [
        "*.tmp",
        "*.temp",
        "~$*",
        "Thumbs.db",
        "desktop.ini",
        ".DS_Store",
        ".git/",
        ".svn/",
        "node_modules/",
        "$RECYCLE.BIN/",
        "System Volume Information/"
    ];

    public FileSourceEditorViewModel(
        IConfigurationEditorDialogService dialogService,
        FileSourceDefaultsOptions? sourceDefaults = null,
        FileSourceDetail? detail = null)
    {
        this.dialogService = dialogService;
        AddIncludeFolderCommand = new RelayCommand(AddIncludeFolder);
        AddIncludeFileCommand = new RelayCommand(AddIncludeFiles);
        RemoveIncludePathCommand = new RelayCommand(RemoveIncludePath, () => SelectedIncludePath is not null);
        AddExcludePatternCommand = new RelayCommand(AddExcludePattern, () => !string.IsNullOrWhiteSpace(NewExcludePatternText));
        RemoveExcludePatternCommand = new RelayCommand(RemoveExcludePattern, () => SelectedExcludePattern is not null);

        // In new mode the options come from the passed defaults, or from a default-constructed
        // FileSourceDefaultsOptions when none is given, and Id stays null.
        if (detail is null)
        {
            Title = "Yeni Dosya Kaynağı";
            var defaults = sourceDefaults ?? new FileSourceDefaultsOptions();
            followSymlinks = defaults.FollowSymlinks;
            preserveEmptyDirectories = defaults.PreserveEmptyDirectories;
            compress = defaults.Compress;
            encrypt = defaults.Encrypt;
            foreach (var pattern in DefaultExcludePatterns)
            {
                ExcludePatternItems.Add(pattern);
            }

            // Runs once so the name and include-path errors are present from the start, while both
            // are still empty.
            RunValidation();
            return;
        }

        // Id is set only here, and ToRequest passes it on, so it stays null for a new source.
        Id = detail.Id;
        Title = "Dosya Kaynağını Düzenle";
        // Backing fields are assigned instead of properties, so no change notifications fire while
        // the object is being built.
        name = detail.Name;
        foreach (var includePath in detail.IncludePaths)
        {
            IncludePathItems.Add(includePath);
        }

        foreach (var pattern in detail.ExcludePatterns)
        {
            ExcludePatternItems.Add(pattern);
        }

        followSymlinks = detail.FollowSymlinks;
        preserveEmptyDirectories = detail.PreserveEmptyDirectories;
        compress = detail.Compress;
        encrypt = detail.Encrypt;
        isEnabled = detail.IsEnabled;
        RunValidation();
    }

    public string? Id { get; }

    public string Title { get; }

    public RelayCommand AddIncludeFolderCommand { get; }

    public RelayCommand AddIncludeFileCommand { get; }

    public RelayCommand RemoveIncludePathCommand { get; }

    public RelayCommand AddExcludePatternCommand { get; }

    public RelayCommand RemoveExcludePatternCommand { get; }

    /// <summary>
    /// Computed from the include count rather than stored, so each method that changes
    /// IncludePathItems raises its change by hand.
    /// </summary>
    public bool CanProceedFromStep1 => IncludePathItems.Count > 0;

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string? SelectedIncludePath
    {
        get => selectedIncludePath;
        set
        {
            if (SetProperty(ref selectedIncludePath, value))
            {
                RemoveIncludePathCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? SelectedExcludePattern
    {
        get => selectedExcludePattern;
        set
        {
            if (SetProperty(ref selectedExcludePattern, value))
            {
                RemoveExcludePatternCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string NewExcludePatternText
    {
        get => newExcludePatternText;
        set
        {
            if (SetProperty(ref newExcludePatternText, value))
            {
                AddExcludePatternCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool FollowSymlinks
    {
        get => followSymlinks;
        set => SetProperty(ref followSymlinks, value);
    }

    public bool PreserveEmptyDirectories
    {
        get => preserveEmptyDirectories;
        set => SetProperty(ref preserveEmptyDirectories, value);
    }

    public bool Compress
    {
        get => compress;
        set => SetProperty(ref compress, value);
    }

    public bool Encrypt
    {
        get => encrypt;
        set => SetProperty(ref encrypt, value);
    }

    public bool IsEnabled
    {
        get => isEnabled;
        set => SetProperty(ref isEnabled, value);
    }

    /// <summary>
    /// ToList copies both collections, so later edits in the dialog do not change a request that
    /// was already built.
    /// </summary>
    public SaveFileSourceRequest ToRequest() =>
        new(
            Id,
            Name,
            IsEnabled,
            IncludePathItems.ToList(),
            ExcludePatternItems.ToList(),
            FollowSymlinks,
            PreserveEmptyDirectories,
            Compress,
            Encrypt);

    /// <summary>
    /// Only the name and the include list are checked; an empty exclude list or any mix of options
    /// passes.
    /// </summary>
    protected override void Validate()
    {
        SetError(nameof(Name), string.IsNullOrWhiteSpace(Name) ? "Ad zorunludur." : null);
        SetError(nameof(IncludePathItems), IncludePathItems.Count == 0 ? "En az bir dahil edilecek dosya veya klasör eklenmelidir." : null);
    }

    private void AddIncludeFolder()
    {
        var folder = dialogService.SelectFolder("Dahil edilecek klasörü seçin");
        // A blank result from the picker is ignored, as is a folder already listed; matching is
        // exact and case-sensitive, so the same folder in different letter case is added twice.
        if (string.IsNullOrWhiteSpace(folder) || IncludePathItems.Contains(folder))
        {
            return;
        }

        IncludePathItems.Add(folder);
        OnPropertyChanged(nameof(CanProceedFromStep1));
        RunValidation();
    }

    private void AddIncludeFiles()
    {
        var files = dialogService.SelectFiles("Dahil edilecek dosyaları seçin");
        // Notification and validation run only when at least one new file was added, so a
        // selection with nothing new changes nothing.
        var added = false;

        foreach (var file in files)
        {
            if (!IncludePathItems.Contains(file))
            {
                IncludePathItems.Add(file);
                added = true;
            }
        }

        if (added)
        {
            OnPropertyChanged(nameof(CanProceedFromStep1));
            RunValidation();
        }
    }

    private void RemoveIncludePath()
    {
        if (SelectedIncludePath is null)
        {
            return;
        }

        IncludePathItems.Remove(SelectedIncludePath);
        // Clearing the selection also disables the remove command through the setter.
        SelectedIncludePath = null;
        OnPropertyChanged(nameof(CanProceedFromStep1));
        RunValidation();
    }

    private void AddExcludePattern()
    {
        // The typed text is trimmed, so " *.bak " is stored as "*.bak"; a duplicate is rejected
        // and stays in the box.
        var pattern = NewExcludePatternText.Trim();
        if (pattern.Length == 0 || ExcludePatternItems.Contains(pattern))
        {
            return;
        }

        ExcludePatternItems.Add(pattern);
        // Emptying the box also disables the add command through the NewExcludePatternText setter.
        NewExcludePatternText = string.Empty;
    }

    private void RemoveExcludePattern()
    {
        if (SelectedExcludePattern is null)
        {
            return;
        }

        ExcludePatternItems.Remove(SelectedExcludePattern);
        SelectedExcludePattern = null;
    }
}

/// <summary>
/// Read-only grid row for a file source: the base takes its id, name and enabled state, the counts
/// are copied once, and the compress and encrypt flags become fixed on/off text.
/// </summary>
public sealed class FileSourceRowViewModel : ConfigurationStatusViewModel
{
    public FileSourceRowViewModel(FileSourceSummary summary)
        : base(summary.Id, summary.Name, summary.IsEnabled)
    {
        IncludePathCount = summary.IncludePathCount;
        ExcludePatternCount = summary.ExcludePatternCount;
        CompressText = summary.Compress ? "Açık" : "Kapalı";
        EncryptText = summary.Encrypt ? "Açık" : "Kapalı";
    }

    public int IncludePathCount { get; }

    public int ExcludePatternCount { get; }

    public string CompressText { get; }

    public string EncryptText { get; }
}
