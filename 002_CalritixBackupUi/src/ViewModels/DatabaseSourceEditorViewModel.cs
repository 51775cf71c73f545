/*
 * Backs a dialog that creates or edits a database backup source. Fields bind to properties, and
 * any change that affects the connection clears the last test result and rechecks whether a test
 * may run. A connection test asks the resolved provider to list databases and fills DatabaseItems,
 * which the user ticks; the step gates, validation and ToRequest all read that list. In edit mode
 * the stored values are copied into the fields, the stored database names are shown ticked, and a
 * test starts at once, so later results keep those ticks where names match. Port and user name
 * defaults are applied only to new sources.
 */
using System.Collections.ObjectModel;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Shared.Databases;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class DatabaseSourceEditorViewModel : ValidatableViewModelBase
{
    /// <summary>
    /// Supplies the engine-specific client used to list databases during a connection test.
    /// </summary>
    private readonly IDatabaseProviderResolver databaseProviderResolver;

    private string name = string.Empty;
    private DatabaseProviderKind provider;
    private string host = string.Empty;
    /// <summary>
    /// Port and timeout are kept as raw text so that bad input can be shown and flagged by
    /// Validate; they are parsed only when a request or probe is built.
    /// </summary>
    private string port = string.Empty;
    private string singleDatabaseNameInput = string.Empty;
    private string userName = string.Empty;
    private string password = string.Empty;
    private bool useIntegratedSecurity;
    private bool encryptConnection = true;
    private bool trustServerCertificate;
    private string backupCommandTimeoutSeconds = "3600";
    private string sharedBackupPath = string.Empty;
    private bool isEnabled = true;
    private bool compress;
    private bool encrypt;
    private bool isTestingConnection;
    /// <summary>
    /// Null means no test has run since the last relevant change; true or false is the outcome of
    /// the latest test.
    /// </summary>
    private bool? lastConnectionTestSucceeded;
    private string connectionTestMessage = string.Empty;
    /// <summary>
    /// Holds the last default that ApplyProviderDefaults wrote, so a field still equal to it counts
    /// as untouched and may be replaced by the next engine's default.
    /// </summary>
    private string? appliedDefaultPort;
    private string? appliedDefaultUserName;

    public IReadOnlyCollection<DatabaseProviderKind> ProviderOptions { get; } = Enum.GetValues<DatabaseProviderKind>();

    public ObservableCollection<SelectableDatabaseItem> DatabaseItems { get; } = [];

    public DatabaseSourceEditorViewModel(IDatabaseProviderResolver databaseProviderResolver, DatabaseSourceDetail? detail = null)
    {
        this.databaseProviderResolver = databaseProviderResolver;

        // Created first because ApplyProviderDefaults sets Port and UserName, and their setters
        // call RaiseCanExecuteChanged on this command.
        TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync, CanTestConnection);

        if (detail is null)
        {
            Title = "Yeni Veritabanı Kaynağı";
            // A new source starts with the enum's default engine, so its port and user name are
            // filled in right away.
            ApplyProviderDefaults(provider);
            RunValidation();
            return;
        }

        Id = detail.Id;
        Title = "Veritabanı Kaynağını Düzenle";
        name = detail.Name;
        provider = detail.Provider;
        host = detail.Host;
        // Fields are assigned directly rather than through the setters, so loading neither resets
        // test state nor applies defaults.
        port = detail.Port?.ToString() ?? string.Empty;
        userName = detail.UserName ?? string.Empty;
        password = detail.Password ?? string.Empty;
        useIntegratedSecurity = detail.UseIntegratedSecurity;
        encryptConnection = detail.EncryptConnection;
        trustServerCertificate = detail.TrustServerCertificate;
        backupCommandTimeoutSeconds = detail.BackupCommandTimeoutSeconds.ToString();
        sharedBackupPath = detail.SharedBackupPath ?? string.Empty;
        isEnabled = detail.IsEnabled;
        compress = detail.Compress;
        encrypt = detail.Encrypt;

        foreach (var databaseName in detail.DatabaseNames)
        {
            AddDatabaseItem(databaseName, isSelected: true);
        }

        // Single-database engines edit the name in a text box, so the first stored name is copied
        // there as well.
        if (!IsMultiSelectProvider && detail.DatabaseNames.Count > 0)
        {
            singleDatabaseNameInput = detail.DatabaseNames[0];
        }

        RunValidation();
        // Starts a test against the stored settings; on success the listed databases replace the
        // items added above and keep ticks on names that match.
        TestConnectionCommand.Execute(null);
    }

    public string? Id { get; }
    public string Title { get; }
    public AsyncRelayCommand TestConnectionCommand { get; }

    /// <summary>
    /// When editing a source with stored names, the user can move on before any test has succeeded.
    /// </summary>
    public bool CanProceedFromStep1 => LastConnectionTestSucceeded == true || DatabaseItems.Count > 0;
    /// <summary>
    /// Step 2 needs at least one ticked database.
    /// </summary>
    public bool CanProceedFromStep2 => DatabaseItems.Any(item => item.IsSelected);

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value, nameof(Name));
    }

    public DatabaseProviderKind Provider
    {
        get => provider;
        set
        {
            if (SetProperty(ref provider, value, nameof(Provider)))
            {
                // Defaults are offered only while creating; an existing source keeps its stored
                // port and user name.
                if (Id is null)
                {
                    ApplyProviderDefaults(value);
                }

                OnPropertyChanged(nameof(RequiresCredentials));
                OnPropertyChanged(nameof(ShowServiceAccountHint));
                OnPropertyChanged(nameof(IsMultiSelectProvider));
                // The listed databases belong to the previous engine, so they are dropped and a
                // new test is needed.
                ClearDatabaseItems();
                ResetConnectionTestState();
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Host
    {
        get => host;
        set
        {
            if (SetProperty(ref host, value, nameof(Host)))
            {
                // A backslash marks a named SQL Server instance. For example, host srv\SQLEXPRESS
                // with port "1433" clears the port, while a custom port such as "1500" is left as
                // it is.
                if (Provider is DatabaseProviderKind.SqlServer &&
                    value.Contains('\\') &&
                    Port.Trim() == "1433")
                {
                    Port = string.Empty;
                }

                ResetConnectionTestState();
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Port
    {
        get => port;
        set
        {
            if (SetProperty(ref port, value, nameof(Port)))
            {
                ResetConnectionTestState();
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SingleDatabaseNameInput
    {
        get => singleDatabaseNameInput;
        set
        {
            if (SetProperty(ref singleDatabaseNameInput, value, nameof(SingleDatabaseNameInput)))
            {
                ResetConnectionTestState();
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string UserName
    {
        get => userName;
        set
        {
            if (SetProperty(ref userName, value, nameof(UserName)))
            {
                ResetConnectionTestState();
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Password
    {
        get => password;
        set
        {
            if (SetProperty(ref password, value, nameof(Password)))
            {
                ResetConnectionTestState();
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SharedBackupPath
    {
        get => sharedBackupPath;
        set => SetProperty(ref sharedBackupPath, value, nameof(SharedBackupPath));
    }

    public bool UseIntegratedSecurity
    {
        get => useIntegratedSecurity;
        set
        {
            if (SetProperty(ref useIntegratedSecurity, value, nameof(UseIntegratedSecurity)))
            {
                OnPropertyChanged(nameof(RequiresCredentials));
                OnPropertyChanged(nameof(ShowServiceAccountHint));
                ResetConnectionTestState();
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool EncryptConnection
    {
        get => encryptConnection;
        set
        {
            // CanTestConnection does not read this flag, so only the test result is reset.
            if (SetProperty(ref encryptConnection, value, nameof(EncryptConnection)))
            {
                ResetConnectionTestState();
            }
        }
    }

    public bool TrustServerCertificate
    {
        get => trustServerCertificate;
        set
        {
            if (SetProperty(ref trustServerCertificate, value, nameof(TrustServerCertificate)))
            {
                ResetConnectionTestState();
            }
        }
    }

    public string BackupCommandTimeoutSeconds
    {
        get => backupCommandTimeoutSeconds;
        set => SetProperty(ref backupCommandTimeoutSeconds, value, nameof(BackupCommandTimeoutSeconds));
    }

    public bool IsEnabled
    {
        get => isEnabled;
        set => SetProperty(ref isEnabled, value, nameof(IsEnabled));
    }

    public bool Compress
    {
        get => compress;
        set => SetProperty(ref compress, value, nameof(Compress));
    }

    public bool Encrypt
    {
        get => encrypt;
        set => SetProperty(ref encrypt, value, nameof(Encrypt));
    }

    public bool IsTestingConnection
    {
        get => isTestingConnection;
        private set
        {
            if (SetProperty(ref isTestingConnection, value, nameof(IsTestingConnection)))
            {
                // Disables the command while a test runs, because CanTestConnection checks this
                // flag.
                TestConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool? LastConnectionTestSucceeded
    {
        get => lastConnectionTestSucceeded;
        private set
        {
            if (SetProperty(ref lastConnectionTestSucceeded, value, nameof(LastConnectionTestSucceeded)))
            {
                OnPropertyChanged(nameof(CanProceedFromStep1));
            }
        }
    }

    public string ConnectionTestMessage
    {
        get => connectionTestMessage;
        private set
        {
            if (SetProperty(ref connectionTestMessage, value, nameof(ConnectionTestMessage)))
            {
                OnPropertyChanged(nameof(HasConnectionTestMessage));
            }
        }
    }

    public bool HasConnectionTestMessage => !string.IsNullOrWhiteSpace(ConnectionTestMessage);
    public bool HasNoDatabaseItems => DatabaseItems.Count == 0;

    /// <summary>
    /// These engines return several databases for ticking; the other engines take one typed
    /// database or service name.
    /// </summary>
    public bool IsMultiSelectProvider => Provider is DatabaseProviderKind.SqlServer
        or DatabaseProviderKind.PostgreSql
        or DatabaseProviderKind.MySql;

    /// <summary>
    /// Only SQL Server with integrated security can run without a user name and password.
    /// </summary>
    public bool RequiresCredentials => Provider is not DatabaseProviderKind.SqlServer || !UseIntegratedSecurity;

    public bool ShowServiceAccountHint => Provider is DatabaseProviderKind.SqlServer && UseIntegratedSecurity;

    public SaveDatabaseSourceRequest ToRequest()
    {
        // A failed parse leaves zero. A blank port becomes null below, and a non-positive or
        // unparsable timeout falls back to 3600 seconds.
        _ = int.TryParse(Port, out var parsedPort);
        _ = int.TryParse(BackupCommandTimeoutSeconds, out var parsedTimeout);

        // A single-database engine's name is the one typed in; the multi-select engines send the ticked items.
        List<string> database = IsMultiSelectProvider
            ? DatabaseItems.Where(item => item.IsSelected).Select(item => item.Name).ToList()
            : [SingleDatabaseNameInput.Trim()];

        return new SaveDatabaseSourceRequest(
            Id,
            Name,
            IsEnabled,
            Provider,
            Host,
            string.IsNullOrWhiteSpace(Port) ? null : parsedPort,
            database,
            UserName,
            Password,
            UseIntegratedSecurity,
            EncryptConnection,
            TrustServerCertificate,
            parsedTimeout <= 0 ? 3600 : parsedTimeout,
            string.IsNullOrWhiteSpace(SharedBackupPath) ? null : SharedBackupPath.Trim(),
            Compress,
            Encrypt);
    }

    /// <summary>
    /// Errors are keyed by property name, except DatabaseSelection, which covers the list as a
    /// whole.
    /// </summary>
    protected override void Validate()
    {
        SetError(nameof(Name), string.IsNullOrWhiteSpace(Name) ? "Ad zorunludur." : null);
        SetError(nameof(Host), string.IsNullOrWhiteSpace(Host) ? "Sunucu adresi zorunludur." : null);
        SetError(
            nameof(SingleDatabaseNameInput),
            !IsMultiSelectProvider && string.IsNullOrWhiteSpace(SingleDatabaseNameInput) ? "Veritabanı/servis adı zorunludur." : null);
        // Applies to every engine. Single-database engines pass it only after a successful test
        // has added the returned names, which are ticked automatically.
        SetError("DatabaseSelection", DatabaseItems.Count != 0 && DatabaseItems.Any(item => item.IsSelected) ? null : "En az bir veritabanı seçilmelidir - önce bağlantıyı test edin.");
        // Port may be blank; otherwise it must parse to a number from 1 to 65535, so "0" or
        // "70000" is rejected.
        SetError(
            nameof(Port),
            !string.IsNullOrWhiteSpace(Port) && (!int.TryParse(Port, out var port) || port is <= 0 or > 65535)
                ? "Port boş bırakılabilir veya 1-65535 aralığında bir sayı olmalıdır."
                : null);
        SetError(
            nameof(BackupCommandTimeoutSeconds),
            !int.TryParse(BackupCommandTimeoutSeconds, out var timeout) || timeout <= 0 ? "Timeout pozitif bir tam sayı (saniye) olmalıdır." : null);
        SetError(
            nameof(UserName),
            RequiresCredentials && string.IsNullOrWhiteSpace(UserName) ? "Kullanıcı adı zorunludur." : null);
        SetError(
            nameof(Password),
            RequiresCredentials && string.IsNullOrWhiteSpace(Password) ? "Şifre zorunludur." : null);
    }

    private bool CanTestConnection()
    {
        var hasTargetHost = !string.IsNullOrWhiteSpace(Host);
        // Multi-select engines need no name in advance because the test itself finds the
        // databases.
        var hasDatabaseName = IsMultiSelectProvider || !string.IsNullOrWhiteSpace(SingleDatabaseNameInput);
        return !IsTestingConnection &&
               hasTargetHost &&
               hasDatabaseName &&
               (!RequiresCredentials || (!string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password)));
    }

    private async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        IsTestingConnection = true;

        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so the
            // property updates below run where the bindings expect them.
            var result = await databaseProviderResolver.Resolve(Provider).ListDatabasesAsync(BuildProbeOptions(), cancellationToken)
                .ConfigureAwait(true);

            // A successful connection that returns no databases still counts as a failure, because
            // nothing could be selected.
            if (result.Succeeded && result.Databases.Count > 0)
            {
                LastConnectionTestSucceeded = true;
                ConnectionTestMessage = string.IsNullOrWhiteSpace(result.Message) ? "Bağlantı başarılı." : result.Message;
                PopulateDatabaseItems(result.Databases);
            }
            else
            {
                LastConnectionTestSucceeded = false;
                ConnectionTestMessage = result.Succeeded
                    ? "Sunucuda hiç veritabanı bulunamadı."
                    : (string.IsNullOrWhiteSpace(result.Message) ? "Bağlantı başarısız oldu." : result.Message);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes to the command instead of showing as a failure message; the
            // finally block still clears IsTestingConnection.
            throw;
        }
        catch (Exception exception)
        {
            // Any other error shows its message and marks the test as failed.
            LastConnectionTestSucceeded = false;
            ConnectionTestMessage = exception.Message;
        }
        finally
        {
            IsTestingConnection = false;
            OnPropertyChanged(nameof(CanProceedFromStep1));
        }
    }

    /// <summary>
    /// Parses Port and timeout the same way as ToRequest, but builds the options the provider uses
    /// for the probe.
    /// </summary>
    private DatabaseSourceOptions BuildProbeOptions()
    {
        _ = int.TryParse(Port, out var parsedPort);
        _ = int.TryParse(BackupCommandTimeoutSeconds, out var parsedTimeout);

        // Connection uses a nested object initializer, which fills the instance the options
        // already hold instead of creating one. Multi-select engines send an empty name list;
        // single-database engines send the trimmed typed name.
        return new DatabaseSourceOptions
        {
            Id = Id ?? string.Empty,
            Name = Name,
            IsEnabled = IsEnabled,
            Provider = Provider,
            BackupCommandTimeoutSeconds = parsedTimeout <= 0 ? 3600 : parsedTimeout,
            Connection =
            {
                Host = Host,
                Port = string.IsNullOrWhiteSpace(Port) ? null : parsedPort,
                UserName = UserName,
                Password = Password,
                UseIntegratedSecurity = UseIntegratedSecurity,
                EncryptConnection = EncryptConnection,
                TrustServerCertificate = TrustServerCertificate,
                DatabaseNames = !IsMultiSelectProvider && !string.IsNullOrWhiteSpace(SingleDatabaseNameInput)
                    ? [SingleDatabaseNameInput.Trim()]
                    : [],
            },
        };
    }

    private void PopulateDatabaseItems(IReadOnlyList<string> databases)
    {
        // Saves the current ticks before the list is cleared, compared case-insensitively, so
        // "Sales" stays ticked if the server returns "SALES".
        var previouslySelected = new HashSet<string>(
            DatabaseItems.Where(item => item.IsSelected).Select(item => item.Name),
            StringComparer.OrdinalIgnoreCase);

        ClearDatabaseItems();

        foreach (var database in databases)
        {
            // For single-database engines every returned name is ticked, because the user already
            // chose the database by typing it.
            var isSelected = !IsMultiSelectProvider || previouslySelected.Contains(database);
            AddDatabaseItem(database, isSelected);
        }

        RunValidation();
        OnPropertyChanged(nameof(CanProceedFromStep2));
    }

    private void AddDatabaseItem(string databaseName, bool isSelected)
    {
        var item = new SelectableDatabaseItem(databaseName) { IsSelected = isSelected };
        // A tick change on any item reruns validation and updates the step-2 gate through this
        // handler.
        item.PropertyChanged += OnDatabaseItemPropertyChanged;
        DatabaseItems.Add(item);

        OnPropertyChanged(nameof(HasNoDatabaseItems));
        OnPropertyChanged(nameof(CanProceedFromStep1));
    }

    private void ClearDatabaseItems()
    {
        foreach (var item in DatabaseItems)
        {
            // Unsubscribes so that removed items no longer call back into this view model.
            item.PropertyChanged -= OnDatabaseItemPropertyChanged;
        }

        DatabaseItems.Clear();

        OnPropertyChanged(nameof(HasNoDatabaseItems));
        OnPropertyChanged(nameof(CanProceedFromStep1));
        // Validation reruns because DatabaseSelection depends on the list not being empty.
        RunValidation();
    }

    private void OnDatabaseItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RunValidation();
        OnPropertyChanged(nameof(CanProceedFromStep2));
    }

    /// <summary>
    /// Called after any change that could alter a test's outcome; CanProceedFromStep1 then depends
    /// only on whether items exist.
    /// </summary>
    private void ResetConnectionTestState()
    {
        LastConnectionTestSucceeded = null;
        ConnectionTestMessage = string.Empty;
    }

    /// <summary>
    /// A value is filled in only when its field is blank or still holds the previous provider's
    /// default, so entries the user typed survive a provider change. Engines without a known
    /// default get nothing.
    /// </summary>
    private void ApplyProviderDefaults(DatabaseProviderKind selectedProvider)
    {
        // Any other engine value gets null for both, so nothing is filled in.
        var suggestion = selectedProvider switch
        {
            DatabaseProviderKind.SqlServer => new { Port = (int?)1433, UserName = (string?)"sa" },
            DatabaseProviderKind.PostgreSql => new { Port = (int?)5432, UserName = (string?)"postgres" },
            DatabaseProviderKind.MySql => new { Port = (int?)3306, UserName = (string?)"root" },
            DatabaseProviderKind.Db2 => new { Port = (int?)50000, UserName = (string?)"db2admin" },
            DatabaseProviderKind.Oracle => new { Port = (int?)1521, UserName = (string?)"system" },
            DatabaseProviderKind.Firebird => new { Port = (int?)3050, UserName = (string?)"SYSDBA" },
            _ => new { Port = (int?)null, UserName = (string?)null },
        };

        // Example: switching a new source from SqlServer to PostgreSql replaces a port of "1433",
        // the applied default, with "5432", but keeps a port the user typed, such as "1500".
        if (suggestion.Port is not null && (string.IsNullOrWhiteSpace(Port) || Port == appliedDefaultPort))
        {
            Port = suggestion.Port.Value.ToString();
            // Stores the text just written, so the next engine switch recognises it as a default.
            appliedDefaultPort = Port;
        }

        if (suggestion.UserName is not null && (string.IsNullOrWhiteSpace(UserName) || UserName == appliedDefaultUserName))
        {
            UserName = suggestion.UserName;
            appliedDefaultUserName = UserName;
        }
    }
}

/// <summary>
/// A database name with a bindable tick; the editor subscribes to its PropertyChanged to
/// revalidate.
/// </summary>
public sealed class SelectableDatabaseItem(string name) : ViewModelBase
{
    private bool isSelected;

    public string Name { get; } = name;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value, nameof(IsSelected));
    }
}
