/*
 * Backs a multi-step editor for creating or editing a backup job. The constructor turns source and
 * target summaries into selectable lists. For a new job it seeds settings from configured
 * defaults; for an existing job it loads the stored values and maps the stored cron text back to a
 * friendly frequency. Setters raise change notifications for the step-gating and visibility flags
 * derived from them. Validate records per-field errors through SetError. ToRequest converts the
 * edited state back into a SaveBackupJobRequest, building a Quartz cron string, an end-of-day
 * DateTimeOffset and an optional ransomware-protection override.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Scheduling;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class BackupJobEditorViewModel : ValidatableViewModelBase
{
    private string name = string.Empty;
    private bool isEnabled = true;
    /// <summary>
    /// These start-up values match the fallbacks used by ToRequest (1, 4, 30 and 7). For a new job
    /// the constructor replaces the first three with the configured defaults when those are
    /// positive.
    /// </summary>
    private int? maxConcurrentRuns = 1;
    private int? maxParallelism = 4;
    private int? retentionDays = 30;
    private DateTime? endDate;
    /// <summary>
    /// Left at the enum's default value for a new job; ApplyExistingSchedule sets it when an
    /// existing job is loaded.
    /// </summary>
    private FriendlyScheduleFrequency frequency;
    /// <summary>
    /// The 02:00 start and day 1 match the fallbacks that ResolveSchedule and ResolveDayOfMonth use
    /// when the entered values are out of range.
    /// </summary>
    private int? scheduleHour = 2;
    private int? scheduleMinute = 0;
    private int? dayOfMonth = 1;
    private string cronExpression = string.Empty;
    private string timeZoneId = TimeZoneInfo.Local.Id;
    private bool useGlobalRansomwareProtection = true;
    /// <summary>
    /// The constructor seeds the per-job protection fields from a default
    /// RansomwareProtectionOptions, so they hold sensible values even while the global settings are
    /// in use.
    /// </summary>
    private bool jobExtensionBlacklistEnabled;
    private string jobExtensionBlacklistText = string.Empty;
    private bool jobChangeRateAnomalyEnabled;
    private int? jobChangeRateAnomalyThresholdPercent;
    private bool jobEntropyAnomalyEnabled;
    private int? jobEntropySuspiciousFileRatioPercent;
    private FileBackupMode fileBackupMode;
    private int? fullBackupIntervalRuns = 7;

    public BackupJobEditorViewModel(
        IReadOnlyCollection<DatabaseSourceSummary> databaseSources,
        IReadOnlyCollection<FileSourceSummary> fileSources,
        IReadOnlyCollection<StorageTargetSummary> storageTargets,
        BackupJobDefaultsOptions jobDefaults,
        BackupJobDetail? detail = null)
    {
        // Only jobDefaults is checked here; the three summary collections are enumerated directly.
        ArgumentNullException.ThrowIfNull(jobDefaults);

        // Seeding from a fresh options object means that turning off UseGlobalRansomwareProtection
        // on a job without an override shows the default values rather than empty fields.
        var protectionDefaults = new RansomwareProtectionOptions();
        jobExtensionBlacklistEnabled = protectionDefaults.ExtensionBlacklistEnabled;
        jobExtensionBlacklistText = FormatExtensionBlacklist(protectionDefaults.BlacklistedExtensions);
        jobChangeRateAnomalyEnabled = protectionDefaults.ChangeRateAnomalyEnabled;
        jobChangeRateAnomalyThresholdPercent = protectionDefaults.ChangeRateAnomalyThresholdPercent;
        jobEntropyAnomalyEnabled = protectionDefaults.EntropyAnomalyEnabled;
        jobEntropySuspiciousFileRatioPercent = protectionDefaults.EntropySuspiciousFileRatioPercent;

        // Each item's PropertyChanged is subscribed so that selection changes re-raise
        // CanProceedFromStep2. File sources show their include-path count as detail text.
        foreach (var source in databaseSources)
        {
            var item = new SelectableJobItem(source.Id, source.Name, source.Server);
            item.PropertyChanged += OnSourceItemPropertyChanged;
            DatabaseSourceItems.Add(item);
        }

        foreach (var source in fileSources)
        {
            var item = new SelectableJobItem(source.Id, source.Name, $"{source.IncludePathCount} yol");
            item.PropertyChanged += OnSourceItemPropertyChanged;
            FileSourceItems.Add(item);
        }

        // Target items notify CanProceedFromStep3 instead of step 2.
        foreach (var target in storageTargets)
        {
            var item = new SelectableJobItem(target.Id, target.Name, target.Location);
            item.PropertyChanged += OnTargetItemPropertyChanged;
            StorageTargetItems.Add(item);
        }

        // For a new job, non-positive configured defaults fall back to 1, 4 and 30. Validation
        // runs before the early return, so errors such as the required Name are recorded from the
        // start.
        if (detail is null)
        {
            Title = "Yeni Yedekleme İşi";
            maxConcurrentRuns = jobDefaults.MaxConcurrentRuns > 0 ? jobDefaults.MaxConcurrentRuns : 1;
            maxParallelism = jobDefaults.MaxParallelism > 0 ? jobDefaults.MaxParallelism : 4;
            retentionDays = jobDefaults.RetentionDays > 0 ? jobDefaults.RetentionDays : 30;
            RunValidation();
            return;
        }

        // The edit path assigns backing fields rather than properties, so no change notifications
        // fire during construction. The detail's values are taken as stored, without the
        // positive-value fallbacks used for new jobs.
        Id = detail.Id;
        Title = "Yedekleme İşini Düzenle";
        name = detail.Name;
        isEnabled = detail.IsEnabled;
        maxConcurrentRuns = detail.MaxConcurrentRuns;
        maxParallelism = detail.MaxParallelism;
        retentionDays = detail.RetentionDays;
        // The stored offset is converted to local time before truncating to a date, so the shown
        // calendar day follows the local machine's clock.
        endDate = detail.EndDate?.LocalDateTime.Date;
        timeZoneId = detail.TimeZoneId;

        // Ids are matched case-insensitively. Ids in the detail with no matching item are ignored.
        foreach (var item in DatabaseSourceItems.Where(item => detail.DatabaseSourceIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase)))
        {
            item.IsSelected = true;
        }

        foreach (var item in FileSourceItems.Where(item => detail.FileSystemSourceIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase)))
        {
            item.IsSelected = true;
        }

        foreach (var item in StorageTargetItems.Where(item => detail.StorageTargetIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase)))
        {
            item.IsSelected = true;
        }

        // Property initializers such as DaysOfWeekItems have already run before this body, so a
        // weekly schedule can tick its days here.
        ApplyExistingSchedule(detail.ScheduleKind, detail.CronExpression);

        // A null override means the job inherits the global settings. Otherwise the stored per-job
        // values replace the defaults seeded above.
        useGlobalRansomwareProtection = detail.RansomwareProtection is null;
        var ransomwareProtection = detail.RansomwareProtection;
        if (ransomwareProtection is not null)
        {
            jobExtensionBlacklistEnabled = ransomwareProtection.ExtensionBlacklistEnabled;
            jobExtensionBlacklistText = FormatExtensionBlacklist(ransomwareProtection.BlacklistedExtensions);
            jobChangeRateAnomalyEnabled = ransomwareProtection.ChangeRateAnomalyEnabled;
            jobChangeRateAnomalyThresholdPercent = ransomwareProtection.ChangeRateAnomalyThresholdPercent;
            jobEntropyAnomalyEnabled = ransomwareProtection.EntropyAnomalyEnabled;
            jobEntropySuspiciousFileRatioPercent = ransomwareProtection.EntropySuspiciousFileRatioPercent;
        }

        fileBackupMode = detail.FileBackupMode;
        fullBackupIntervalRuns = detail.FullBackupIntervalRuns;

        // Runs only after every field has been loaded, so errors reflect the stored job rather
        // than partial state.
        RunValidation();
    }

    public string? Id { get; }

    public string Title { get; }

    public ObservableCollection<SelectableJobItem> DatabaseSourceItems { get; } = new();

    public ObservableCollection<SelectableJobItem> FileSourceItems { get; } = new();

    public ObservableCollection<SelectableJobItem> StorageTargetItems { get; } = new();

    /// <summary>
    /// These are read fresh each time but never raise notifications; the collections are filled
    /// only in the constructor.
    /// </summary>
    public bool HasNoDatabaseSources => DatabaseSourceItems.Count == 0;

    public bool HasNoFileSources => FileSourceItems.Count == 0;

    public bool HasNoStorageTargets => StorageTargetItems.Count == 0;

    /// <summary>
    /// Applies the same positivity rules as Validate for these four fields. Each of their setters
    /// re-raises this flag when the value changes.
    /// </summary>
    public bool CanProceedFromStep1 =>
        !string.IsNullOrWhiteSpace(Name) &&
        MaxConcurrentRuns is > 0 &&
        MaxParallelism is > 0 &&
        RetentionDays is > 0;

    // At least one database or file system source is required.
    public bool CanProceedFromStep2 =>
        DatabaseSourceItems.Any(item => item.IsSelected) ||
        FileSourceItems.Any(item => item.IsSelected);

    public bool CanProceedFromStep3 =>
        StorageTargetItems.Any(item => item.IsSelected);

    public string Name
    {
        get => name;
        set
        {
            // The dependent flag is raised only when SetProperty reports an actual change.
            if (SetProperty(ref name, value))
            {
                OnPropertyChanged(nameof(CanProceedFromStep1));
            }
        }
    }

    public bool IsEnabled
    {
        get => isEnabled;
        set => SetProperty(ref isEnabled, value);
    }

    public int? MaxConcurrentRuns
    {
        get => maxConcurrentRuns;
        set
        {
            if (SetProperty(ref maxConcurrentRuns, value))
            {
                OnPropertyChanged(nameof(CanProceedFromStep1));
            }
        }
    }

    public int? MaxParallelism
    {
        get => maxParallelism;
        set
        {
            if (SetProperty(ref maxParallelism, value))
            {
                OnPropertyChanged(nameof(CanProceedFromStep1));
            }
        }
    }

    public int? RetentionDays
    {
        get => retentionDays;
        set
        {
            if (SetProperty(ref retentionDays, value))
            {
                OnPropertyChanged(nameof(CanProceedFromStep1));
            }
        }
    }

    /// <summary>Optional, date-only end date for scheduling the job.</summary>
    public DateTime? EndDate
    {
        get => endDate;
        set => SetProperty(ref endDate, value);
    }

    /// <summary>
    /// Enum.GetValues returns the members in declaration order, which becomes the option order.
    /// </summary>
    public IReadOnlyCollection<FriendlyScheduleFrequency> FrequencyOptions { get; } = Enum.GetValues<FriendlyScheduleFrequency>();

    public FriendlyScheduleFrequency Frequency
    {
        get => frequency;
        set
        {
            // The four Shows* flags are derived from Frequency, so each one must be re-raised
            // whenever it changes.
            if (SetProperty(ref frequency, value))
            {
                OnPropertyChanged(nameof(ShowsTimeOfDay));
                OnPropertyChanged(nameof(ShowsDaysOfWeek));
                OnPropertyChanged(nameof(ShowsDayOfMonth));
                OnPropertyChanged(nameof(ShowsCronExpression));
            }
        }
    }

    /// <summary>
    /// Manual and Custom hide the time picker; Custom takes the time from the cron text instead.
    /// </summary>
    public bool ShowsTimeOfDay => Frequency is FriendlyScheduleFrequency.Daily or FriendlyScheduleFrequency.Weekly or FriendlyScheduleFrequency.Monthly;

    public bool ShowsDaysOfWeek => Frequency == FriendlyScheduleFrequency.Weekly;

    public bool ShowsDayOfMonth => Frequency == FriendlyScheduleFrequency.Monthly;

    public bool ShowsCronExpression => Frequency == FriendlyScheduleFrequency.Custom;

    public int? Hour
    {
        get => scheduleHour;
        set => SetProperty(ref scheduleHour, value);
    }

    public int? Minute
    {
        get => scheduleMinute;
        set => SetProperty(ref scheduleMinute, value);
    }

    /// <summary>
    /// Time of day anchored onto today's date; <c>null</c> while the hour or minute is out of range.
    /// Setting it also refreshes the flat <see cref="Hour"/>/<see cref="Minute"/> fields used by the rest of the editor.
    /// </summary>
    public DateTime? TimeOfDay
    {
        get
        {
            // For example, Hour 24 or a null Minute makes the combined value null, so the picker
            // shows nothing instead of throwing.
            if (!(Hour is >= 0 and <= 23) || !(Minute is >= 0 and <= 59))
            {
                return null;
            }

            // The null-forgiving operators are safe here because the range checks above reject
            // null.
            return DateTime.Today.AddHours(Hour!.Value).AddMinutes(Minute!.Value);
        }
        set
        {
            // Setting null clears both fields, and the seconds of the value are dropped. TimeOfDay
            // is raised explicitly because the Hour and Minute setters do not raise it.
            Hour = value?.Hour;
            Minute = value?.Minute;
            OnPropertyChanged(nameof(TimeOfDay));
        }
    }

    public int? DayOfMonth
    {
        get => dayOfMonth;
        set => SetProperty(ref dayOfMonth, value);
    }

    /// <summary>
    /// The items run from Monday to Sunday, and the weekly cron day list follows this order rather
    /// than the order in which days were ticked.
    /// </summary>
    public IReadOnlyCollection<SelectableDayOfWeekItem> DaysOfWeekItems { get; } = BuildDaysOfWeek();

    public string CronExpression
    {
        get => cronExpression;
        set => SetProperty(ref cronExpression, value);
    }

    /// <summary>
    /// The zone list comes from the local machine. An edited job's TimeZoneId may be missing from
    /// it, and ResolveEndDate falls back to a zero offset in that case.
    /// </summary>
    public IReadOnlyCollection<TimeZoneInfo> TimeZoneOptions { get; } = TimeZoneInfo.GetSystemTimeZones();

    public string TimeZoneId
    {
        get => timeZoneId;
        set => SetProperty(ref timeZoneId, value);
    }

    public bool UseGlobalRansomwareProtection
    {
        get => useGlobalRansomwareProtection;
        set => SetProperty(ref useGlobalRansomwareProtection, value);
    }

    public bool JobExtensionBlacklistEnabled
    {
        get => jobExtensionBlacklistEnabled;
        set => SetProperty(ref jobExtensionBlacklistEnabled, value);
    }

    /// <summary>Edited as one extension per line; parsed into <see cref="RansomwareProtectionOptions.BlacklistedExtensions"/> on save.</summary>
    public string JobExtensionBlacklistText
    {
        get => jobExtensionBlacklistText;
        set => SetProperty(ref jobExtensionBlacklistText, value);
    }

    public bool JobChangeRateAnomalyEnabled
    {
        get => jobChangeRateAnomalyEnabled;
        set => SetProperty(ref jobChangeRateAnomalyEnabled, value);
    }

    public int? JobChangeRateAnomalyThresholdPercent
    {
        get => jobChangeRateAnomalyThresholdPercent;
        set => SetProperty(ref jobChangeRateAnomalyThresholdPercent, value);
    }

    public bool JobEntropyAnomalyEnabled
    {
        get => jobEntropyAnomalyEnabled;
        set => SetProperty(ref jobEntropyAnomalyEnabled, value);
    }

    public int? JobEntropySuspiciousFileRatioPercent
    {
        get => jobEntropySuspiciousFileRatioPercent;
        set => SetProperty(ref jobEntropySuspiciousFileRatioPercent, value);
    }

    public IReadOnlyCollection<FileBackupMode> FileBackupModeOptions { get; } = Enum.GetValues<FileBackupMode>();

    public FileBackupMode FileBackupMode
    {
        get => fileBackupMode;
        set
        {
            // The interval field is shown, and validated, only for Incremental mode.
            if (SetProperty(ref fileBackupMode, value))
            {
                OnPropertyChanged(nameof(ShowsFullBackupIntervalRuns));
            }
        }
    }

    public bool ShowsFullBackupIntervalRuns => FileBackupMode == FileBackupMode.Incremental;

    public int? FullBackupIntervalRuns
    {
        get => fullBackupIntervalRuns;
        set => SetProperty(ref fullBackupIntervalRuns, value);
    }

    /// <summary>
    /// Validation does not block this conversion; invalid numbers fall back instead. For example,
    /// MaxConcurrentRuns of 0 or null becomes 1, MaxParallelism becomes 4 and
    /// FullBackupIntervalRuns becomes 7. RetentionDays falls back to 30 only when it is null.
    /// Selected ids keep the list order.
    /// </summary>
    public SaveBackupJobRequest ToRequest()
    {
        var (scheduleKind, resolvedCron) = ResolveSchedule();

        return new SaveBackupJobRequest(
            Id,
            Name,
            IsEnabled,
            scheduleKind,
            resolvedCron,
            TimeZoneId,
            MaxConcurrentRuns is > 0 ? MaxConcurrentRuns.Value : 1,
            MaxParallelism is > 0 ? MaxParallelism.Value : 4,
            ResolveEndDate(),
            RetentionDays ?? 30,
            DatabaseSourceItems.Where(item => item.IsSelected).Select(item => item.Id).ToList(),
            FileSourceItems.Where(item => item.IsSelected).Select(item => item.Id).ToList(),
            StorageTargetItems.Where(item => item.IsSelected).Select(item => item.Id).ToList(),
            ResolveRansomwareProtection(),
            FileBackupMode,
            FullBackupIntervalRuns is > 0 ? FullBackupIntervalRuns.Value : 7);
    }

    /// <summary>Returns the per-job ransomware-protection override, or <c>null</c> to inherit the platform-wide settings.</summary>
    private RansomwareProtectionOptions? ResolveRansomwareProtection()
    {
        // Returning null signals that the job inherits the global settings; the per-job fields are
        // then ignored even if they were edited.
        if (UseGlobalRansomwareProtection)
        {
            return null;
        }

        // Percentages outside 1–100, or null, are replaced. For example, 0 or 150 becomes 50 for
        // the change rate and 25 for the entropy ratio.
        return new RansomwareProtectionOptions
        {
            ExtensionBlacklistEnabled = JobExtensionBlacklistEnabled,
            BlacklistedExtensions = ParseExtensionBlacklist(JobExtensionBlacklistText).ToList(),
            ChangeRateAnomalyEnabled = JobChangeRateAnomalyEnabled,
            ChangeRateAnomalyThresholdPercent = JobChangeRateAnomalyThresholdPercent is >= 1 and <= 100
                ? JobChangeRateAnomalyThresholdPercent.Value
                : 50,
            EntropyAnomalyEnabled = JobEntropyAnomalyEnabled,
            EntropySuspiciousFileRatioPercent = JobEntropySuspiciousFileRatioPercent is >= 1 and <= 100
                ? JobEntropySuspiciousFileRatioPercent.Value
                : 25
        };
    }

    /// <summary>
    /// One extension per line; also tolerates commas as separators, normalizes each
    /// entry to a lowercase dot-prefixed form, and drops duplicates and blank entries.
    /// </summary>
    private static IReadOnlyList<string> ParseExtensionBlacklist(string text)
    {
        // For example, "EXE, .exe\r\n locky" yields ".exe" and ".locky". "EXE" gains a dot and is
        // lowercased, the second ".exe" is dropped as a duplicate, and the first-seen order is
        // kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var raw in text.Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = raw.Trim();
            // RemoveEmptyEntries drops only zero-length pieces. Whitespace-only pieces such as "
            // " survive the split and are skipped here after trimming.
            if (trimmed.Length == 0)
            {
                continue;
            }

            var normalized = trimmed.StartsWith('.') ? trimmed : "." + trimmed;
            normalized = normalized.ToLowerInvariant();
            if (seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    /// <summary>
    /// The text is joined with Environment.NewLine. Parsing splits on both CR and LF and removes
    /// the empty piece between them, so CRLF text round-trips without blank entries.
    /// </summary>
    private static string FormatExtensionBlacklist(IEnumerable<string> extensions) => string.Join(Environment.NewLine, extensions);

    /// <summary>
    /// Converts the date-only End Date into the <see cref="DateTimeOffset"/> stored on the job:
    /// the last moment of the entered day plus the selected time zone's UTC offset at that moment,
    /// so the job stays scheduled through the whole entered day.
    /// </summary>
    private DateTimeOffset? ResolveEndDate()
    {
        if (!EndDate.HasValue)
        {
            return null;
        }

        // Adding one day and subtracting one tick gives 23:59:59.9999999 of the entered day. The
        // kind is reset to Unspecified because a Local-kind value loaded from LocalDateTime would
        // make the DateTimeOffset constructor reject any offset other than the machine's own.
        var endOfDay = DateTime.SpecifyKind(EndDate.Value.Date, DateTimeKind.Unspecified).AddDays(1).AddTicks(-1);
        var offset = TimeSpan.Zero;
        try
        {
            // The offset is looked up at the end-of-day moment, so a daylight-saving change
            // earlier that day is already applied. A zone at UTC+3 gives +03:00.
            offset = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId).GetUtcOffset(endOfDay);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Fall back to UTC if the selected zone is unavailable on this machine.
        }

        // When the lookup fails, offset is still zero here, so the end of day is stored as UTC.
        return new DateTimeOffset(endOfDay, offset);
    }

    /// <summary>
    /// SourceSelection and TargetSelection are fixed keys, not property names. One Hour error
    /// covers both hour and minute. The cron, time, day-of-month and interval checks apply only
    /// while their fields are shown. EndDate is compared with today's UTC date.
    /// </summary>
    protected override void Validate()
    {
        SetError(nameof(Name), string.IsNullOrWhiteSpace(Name) ? "Ad zorunludur." : null);
        SetError(nameof(MaxConcurrentRuns), MaxConcurrentRuns is not > 0 ? "Eş zamanlı çalışma sayısı 1 veya daha büyük bir tam sayı olmalıdır." : null);
        SetError(nameof(MaxParallelism), MaxParallelism is not > 0 ? "Paralellik 1 veya daha büyük bir tam sayı olmalıdır." : null);
        SetError("SourceSelection", DatabaseSourceItems.Any(item => item.IsSelected) || FileSourceItems.Any(item => item.IsSelected) ? null : "En az bir veritabanı veya dosya kaynağı seçilmelidir.");
        SetError("TargetSelection", StorageTargetItems.Any(item => item.IsSelected) ? null : "En az bir hedef seçilmelidir.");
        SetError(nameof(CronExpression), Frequency == FriendlyScheduleFrequency.Custom && string.IsNullOrWhiteSpace(CronExpression) ? "Özel zamanlama seçiliyken cron ifadesi zorunludur." : null);
        SetError(nameof(RetentionDays), RetentionDays is not > 0 ? "Saklama süresi (gün) 1 veya daha büyük olmalıdır." : null);
        SetError(nameof(EndDate), EndDate.HasValue && EndDate.Value.Date < DateTime.UtcNow.Date ? "Çalışma bitiş tarihi geçmişte olamaz." : null);
        SetError(nameof(Hour), ShowsTimeOfDay && (Hour is null or < 0 or > 23 || Minute is null or < 0 or > 59) ? "Saat (0-23) ve dakika (0-59) girilmelidir." : null);
        SetError(nameof(DayOfMonth), ShowsDayOfMonth && DayOfMonth is not (>= 1 and <= 31) ? "Ayın günü 1-31 arasında olmalıdır." : null);
        SetError(nameof(FullBackupIntervalRuns), ShowsFullBackupIntervalRuns && FullBackupIntervalRuns is not > 0 ? "Tam yedek periyodu 1 veya daha büyük bir tam sayı olmalıdır." : null);
    }

    private (BackupScheduleKind ScheduleKind, string? CronExpression) ResolveSchedule()
    {
        // Manual sends an empty cron string. Custom sends the trimmed text without any syntax
        // check.
        switch (Frequency)
        {
            case FriendlyScheduleFrequency.Manual:
                return (BackupScheduleKind.Manual, string.Empty);
            case FriendlyScheduleFrequency.Custom:
                return (BackupScheduleKind.Cron, CronExpression.Trim());
        }

        // Out-of-range or missing values fall back to 02:00, the same start the fields have.
        var hour = Hour is >= 0 and <= 23 ? Hour.Value : 2;
        var minute = Minute is >= 0 and <= 59 ? Minute.Value : 0;

        // Quartz cron: seconds minutes hours day-of-month month day-of-week.
        var cron = Frequency switch
        {
            FriendlyScheduleFrequency.Daily => $"0 {minute} {hour} ? * *",
            FriendlyScheduleFrequency.Weekly => $"0 {minute} {hour} ? * {BuildDayOfWeekField()}",
            FriendlyScheduleFrequency.Monthly => $"0 {minute} {hour} {ResolveDayOfMonth()} * ?",
            _ => string.Empty
        };

        return (BackupScheduleKind.Cron, cron);
    }

    private string BuildDayOfWeekField()
    {
        var days = DaysOfWeekItems.Where(day => day.IsSelected).Select(day => day.CronValue).ToList();
        // With no days ticked the field becomes "*". A weekly job saved this way reads back as
        // Daily the next time ApplyExistingSchedule sees it.
        return days.Count == 0 ? "*" : string.Join(",", days);
    }

    private string ResolveDayOfMonth()
    {
        // Out-of-range or missing values fall back to day 1. InvariantCulture keeps the digits
        // plain regardless of the UI culture.
        var day = DayOfMonth is >= 1 and <= 31 ? DayOfMonth.Value : 1;
        return day.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Maps an existing Cron schedule back to a friendly option when it matches a known shape; otherwise falls back to <see cref="FriendlyScheduleFrequency.Custom"/>.</summary>
    private void ApplyExistingSchedule(BackupScheduleKind scheduleKind, string? cron)
    {
        // A Manual kind or blank cron text makes the job Manual, and the hour and minute keep
        // their start-up values.
        if (scheduleKind == BackupScheduleKind.Manual || string.IsNullOrWhiteSpace(cron))
        {
            frequency = FriendlyScheduleFrequency.Manual;
            return;
        }

        var tokens = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Preferred 6-field Quartz form: seconds minutes hours day-of-month month day-of-week
        if (tokens.Length == 6 && tokens[0] == "0" &&
            int.TryParse(tokens[1], out var minute) && minute is >= 0 and < 60 &&
            int.TryParse(tokens[2], out var hour) && hour is >= 0 and < 24)
        {
            // The hour and minute are stored before the shape checks, so a six-field cron that
            // matches no shape keeps them while falling through to Custom.
            scheduleHour = hour;
            scheduleMinute = minute;

            if (tokens[3] == "?" && tokens[4] == "*" && tokens[5] == "*")
            {
                frequency = FriendlyScheduleFrequency.Daily;
                return;
            }

            if (tokens[3] == "?" && tokens[4] == "*" && tokens[5] != "*")
            {
                frequency = FriendlyScheduleFrequency.Weekly;
                // Only exact day names from DaysOfWeekItems get ticked; any other token selects
                // nothing.
                SelectDaysOfWeek(tokens[5].Split(',', StringSplitOptions.RemoveEmptyEntries));
                return;
            }

            if (tokens[3] != "?" && tokens[4] == "*" && tokens[5] == "?" &&
                int.TryParse(tokens[3], out var monthlyDay) && monthlyDay is >= 1 and <= 31)
            {
                frequency = FriendlyScheduleFrequency.Monthly;
                dayOfMonth = monthlyDay;
                return;
            }
        }

        // Legacy 5-field cron: minute hour day-of-month month day-of-week (numeric DOW).
        if (tokens.Length == 5 &&
            int.TryParse(tokens[0], out var legacyMinute) && legacyMinute is >= 0 and < 60 &&
            int.TryParse(tokens[1], out var legacyHour) && legacyHour is >= 0 and < 24)
        {
            scheduleHour = legacyHour;
            scheduleMinute = legacyMinute;

            if (tokens[2] == "*" && tokens[3] == "*" && tokens[4] == "*")
            {
                frequency = FriendlyScheduleFrequency.Daily;
                return;
            }

            if (tokens[2] == "*" && tokens[3] == "*" && tokens[4] != "*")
            {
                frequency = FriendlyScheduleFrequency.Weekly;
                var legacyDays = tokens[4]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(token => LegacyNumericDayOfWeek.GetValueOrDefault(token))
                    .Where(day => day is not null)
                    .Select(day => day!);
                // The days are converted to Quartz names, so the next save rewrites this schedule
                // in the six-field form.
                SelectDaysOfWeek(legacyDays);
                return;
            }

            // Monthly in this form requires a numeric day of 1–31 with "*" for both month and
            // day-of-week.
            if (tokens[2] != "*" && tokens[3] == "*" && tokens[4] == "*" &&
                int.TryParse(tokens[2], out var legacyMonthlyDay) && legacyMonthlyDay is >= 1 and <= 31)
            {
                frequency = FriendlyScheduleFrequency.Monthly;
                dayOfMonth = legacyMonthlyDay;
                return;
            }
        }

        // Any other text is kept verbatim as a Custom expression, so unrecognized schedules are
        // not rewritten on save.
        frequency = FriendlyScheduleFrequency.Custom;
        cronExpression = cron;
    }

    private void SelectDaysOfWeek(IEnumerable<string> cronValues)
    {
        // The comparison ignores case, so "mon" ticks the "MON" item. This method only adds
        // selections and never clears existing ones.
        var selected = new HashSet<string>(cronValues, StringComparer.OrdinalIgnoreCase);
        foreach (var day in DaysOfWeekItems.Where(day => selected.Contains(day.CronValue)))
        {
            day.IsSelected = true;
        }
    }

    /// <summary>Normalizes the legacy numeric (0-6) day tokens to the canonical Quartz day names.</summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyNumericDayOfWeek = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["0"] = "SUN",
        ["1"] = "MON",
        ["2"] = "TUE",
        ["3"] = "WED",
        ["4"] = "THU",
        ["5"] = "FRI",
        ["6"] = "SAT"
    };

    /// <summary>
    /// The handler ignores which property changed and re-raises the step flag for any change on any
    /// source item.
    /// </summary>
    private void OnSourceItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CanProceedFromStep2));
    }

    private void OnTargetItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CanProceedFromStep3));
    }

    /// <summary>
    /// Each item pairs a display label with the Quartz day name that BuildDayOfWeekField and
    /// SelectDaysOfWeek use.
    /// </summary>
    private static IReadOnlyCollection<SelectableDayOfWeekItem> BuildDaysOfWeek() =>
    [
        new("Pazartesi", "MON"),
        new("Salı", "TUE"),
        new("Çarşamba", "WED"),
        new("Perşembe", "THU"),
        new("Cuma", "FRI"),
        new("Cumartesi", "SAT"),
        new("Pazar", "SUN")
    ];
}
