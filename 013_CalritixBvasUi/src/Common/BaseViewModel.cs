using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Bvas.Ui.Common;

/// <summary>
/// Base of the module screens: title, busy overlay, status line and the toolbar flags and commands
/// the module views bind to.
/// </summary>
public abstract partial class BaseViewModel : ObservableObject
{
    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string busyMessage = string.Empty;

    [ObservableProperty]
    private string status = string.Empty;

    [ObservableProperty]
    private int itemCount;

    [ObservableProperty]
    private string lastUpdateText = string.Empty;

    [ObservableProperty]
    private bool canGenerateBvasOutput;

    [ObservableProperty]
    private bool canRefresh = true;

    [ObservableProperty]
    private bool canSave;

    [ObservableProperty]
    private bool canPrint;

    [ObservableProperty]
    private bool canExportCsv;

    [ObservableProperty]
    private bool canExportExcel;

    [ObservableProperty]
    private bool hasChanges;

    protected BaseViewModel()
    {
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync());
        SaveCommand = new AsyncRelayCommand(() => SaveAsync());
        GenerateBvasOutputCommand = new AsyncRelayCommand(() => GenerateBvasOutputAsync());
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand SaveCommand { get; }

    public IAsyncRelayCommand GenerateBvasOutputCommand { get; }

    public virtual Task InitializeAsync() => Task.CompletedTask;

    public virtual Task RefreshAsync() => Task.CompletedTask;

    public virtual Task SaveAsync() => Task.CompletedTask;

    public virtual Task GenerateBvasOutputAsync() => Task.CompletedTask;

    /// <summary>
    /// Resolves from the application host, like <see cref="ViewBase"/>; throws when T is not
    /// registered.
    /// </summary>
    protected T GetService<T>() where T : notnull => App.Host.Services.GetRequiredService<T>();
}
