/*
 * Gathers the application's persisted preferences into one bindable object. It covers setup and
 * activation flags, login memory, the active fiscal year, BVAS export folders and formatting, and
 * the nested database connection. It also holds the theme, the ERP choice, activation contact and
 * SMTP details, platform API access, accounting unit identity and the editable income statement
 * group names. Every settable property stores into a private field through the inherited
 * SetProperty, so views see PropertyChanged only when a value actually changes. Defaults come from
 * field initializers, which run for each new instance, and the group name list is seeded from
 * IncomeStatementGroupNameDefaults.
 */
using System.Collections.ObjectModel;

using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Erp;

using System.IO;
using System;
using System.Text.Json.Serialization;

namespace Calritix.Bvas.Core.Settings;

/// <summary>
/// This object does not report changes made inside Database or inside the group-name collection.
/// Only assigning a different instance to those properties raises PropertyChanged here, because
/// SetProperty compares such objects by reference.
/// </summary>
public sealed class ApplicationSettings : ObservableSettingsBase
{
    private bool _isConfigured;
    private bool _isActivated;
    private bool _rememberMe;
    private string _lastUserName = string.Empty;
    /// <summary>
    /// Read from the local clock when each instance is built, so settings created in year Y default
    /// to Y until a stored value replaces it.
    /// </summary>
    private int _activeFiscalYear = DateTime.Now.Year;

    /// <summary>
    /// Built per instance from the current user's Documents folder, with the separator of the
    /// running platform. For example, the report folder becomes Documents\Calritix.Bvas\Raporlar.
    /// </summary>
    private string _bvasOutputFolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Calritix.Bvas",
        "BVAS Çıktıları");

    /// <summary>
    /// Shares the Documents\Calritix.Bvas parent with the output and audit folders, and only the
    /// last segment differs.
    /// </summary>
    private string _bvasReportFolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Calritix.Bvas",
        "Raporlar");

    /// <summary>
    /// Like the two folders above, this is only a path string, and nothing in this class creates
    /// the directory.
    /// </summary>
    private string _bvasAuditFolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Calritix.Bvas",
        "BVAS Audit");

    /// <summary>
    /// A .NET custom date format: day 5 of month 3 renders as 05.03 followed by a dot and the
    /// four-digit year.
    /// </summary>
    private string _bvasDateFormat = "dd.MM.yyyy";
    /// <summary>
    /// Kept as a string rather than a char, so its value is not limited to one character.
    /// </summary>
    private string _bvasDecimalSeparator = ".";
    private bool _bvasIncludeHeaderRow = true;
    private bool _eDefterImportTrialBalancesEnabled = true;
    /// <summary>
    /// Created here so that Database is never null on a new instance, and its own defaults apply
    /// until it is replaced.
    /// </summary>
    private DatabaseConnectionSettings _database = new();
    private AppTheme _theme = AppTheme.Dark;
    private bool _autoCheckUpdate = true;
    /// <summary>
    /// No initializer, so ErpType starts at the enum's zero member.
    /// </summary>
    private ErpType _erpType;

    private string _activationCompanyName = string.Empty;
    private string _activationCompanyTitle = string.Empty;
    private string _activationAuthorizedPerson = string.Empty;
    private string _activationPhone = string.Empty;
    private string _activationEmail = string.Empty;

    private string _activationSmtpHost = string.Empty;
    /// <summary>
    /// 587 is the standard SMTP submission port, and the SSL flag below defaults to true alongside
    /// it; nothing in this class checks that port and flag agree.
    /// </summary>
    private int _activationSmtpPort = 587;
    private bool _activationSmtpUseSsl = true;
    private string _activationSmtpUsername = string.Empty;
    private string _activationSmtpPassword = string.Empty;
    private string _activationSmtpFrom = string.Empty;
    private string _activationRequestRecipient = string.Empty;
    private string _activationSupportRecipient = string.Empty;
    private string _platformApiBaseUrl = string.Empty;
    private string _platformApiKey = string.Empty;

    /// <summary>
    /// Accounting unit identity fields, which all start empty and none of which is validated here.
    /// </summary>
    private string _accountingUnitCompanyName = string.Empty;
    private string _accountingUnitInstitutionCode = string.Empty;
    private string _accountingUnitName = string.Empty;
    private string _accountingUnitCode = string.Empty;
    private string _accountingUnitOfficerFullName = string.Empty;
    private string _accountingUnitOfficerTitle = string.Empty;
    private string _accountingUnitOfficerEmail = string.Empty;
    private string _accountingUnitTaxId = string.Empty;
    private string _accountingUnitDetsisNo = string.Empty;
    private string _accountingUnitKepAddress = string.Empty;

    /// <summary>
    /// Each instance gets its own collection, built from a freshly created default list of ten
    /// groups. Editing one settings object's names therefore never changes another instance or
    /// later defaults.
    /// </summary>
    private ObservableCollection<IncomeStatementGroupNameItem> _incomeStatementGroupNames =
        new(IncomeStatementGroupNameDefaults.Create());

    public bool IsConfigured
    {
        get => _isConfigured;
        set => SetProperty(ref _isConfigured, value);
    }

    public bool IsActivated
    {
        get => _isActivated;
        set => SetProperty(ref _isActivated, value);
    }

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    public string LastUserName
    {
        get => _lastUserName;
        set => SetProperty(ref _lastUserName, value);
    }

    public int ActiveFiscalYear
    {
        get => _activeFiscalYear;
        set => SetProperty(ref _activeFiscalYear, value);
    }
	public string BvasOutputFolderPath
	{
		get => _bvasOutputFolderPath;
		set => SetProperty(ref _bvasOutputFolderPath, value);
	}

	public string BvasReportFolderPath
	{
		get => _bvasReportFolderPath;
		set => SetProperty(ref _bvasReportFolderPath, value);
	}

	public string BvasAuditFolderPath
	{
		get => _bvasAuditFolderPath;
		set => SetProperty(ref _bvasAuditFolderPath, value);
	}

	public string BvasDateFormat
	{
		get => _bvasDateFormat;
		set => SetProperty(ref _bvasDateFormat, value);
	}

	public string BvasDecimalSeparator
	{
		get => _bvasDecimalSeparator;
		set => SetProperty(ref _bvasDecimalSeparator, value);
	}

	public bool BvasIncludeHeaderRow
	{
		get => _bvasIncludeHeaderRow;
		set => SetProperty(ref _bvasIncludeHeaderRow, value);
	}

	public bool EDefterImportTrialBalancesEnabled
	{
		get => _eDefterImportTrialBalancesEnabled;
		set => SetProperty(ref _eDefterImportTrialBalancesEnabled, value);
	}



    /// <summary>
    /// The setter compares references, so assigning a new DatabaseConnectionSettings raises a
    /// change even when every value inside matches the old one.
    /// </summary>
    public DatabaseConnectionSettings Database
    {
        get => _database;
        set => SetProperty(ref _database, value);
    }

    /// <summary>
    /// Saved in JSON as the member name, such as Dark, rather than as its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppTheme Theme
    {
        get => _theme;
        set => SetProperty(ref _theme, value);
    }

    public bool AutoCheckUpdate
    {
        get => _autoCheckUpdate;
        set => SetProperty(ref _autoCheckUpdate, value);
    }

    /// <summary>
    /// Also saved by name, so a stored name that ErpType no longer has makes deserialization of
    /// this property fail.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ErpType ErpType
    {
        get => _erpType;
        set => SetProperty(ref _erpType, value);
    }

    public string ActivationCompanyName
    {
        get => _activationCompanyName;
        set => SetProperty(ref _activationCompanyName, value);
    }

    public string ActivationCompanyTitle
    {
        get => _activationCompanyTitle;
        set => SetProperty(ref _activationCompanyTitle, value);
    }

    public string ActivationAuthorizedPerson
    {
        get => _activationAuthorizedPerson;
        set => SetProperty(ref _activationAuthorizedPerson, value);
    }

    public string ActivationPhone
    {
        get => _activationPhone;
        set => SetProperty(ref _activationPhone, value);
    }

    public string ActivationEmail
    {
        get => _activationEmail;
        set => SetProperty(ref _activationEmail, value);
    }

    public string ActivationSmtpHost
    {
        get => _activationSmtpHost;
        set => SetProperty(ref _activationSmtpHost, value);
    }

    public int ActivationSmtpPort
    {
        get => _activationSmtpPort;
        set => SetProperty(ref _activationSmtpPort, value);
    }

    public bool ActivationSmtpUseSsl
    {
        get => _activationSmtpUseSsl;
        set => SetProperty(ref _activationSmtpUseSsl, value);
    }

    public string ActivationSmtpUsername
    {
        get => _activationSmtpUsername;
        set => SetProperty(ref _activationSmtpUsername, value);
    }

    public string ActivationSmtpPassword
    {
        get => _activationSmtpPassword;
        set => SetProperty(ref _activationSmtpPassword, value);
    }

    public string ActivationSmtpFrom
    {
        get => _activationSmtpFrom;
        set => SetProperty(ref _activationSmtpFrom, value);
    }

    public string ActivationRequestRecipient
    {
        get => _activationRequestRecipient;
        set => SetProperty(ref _activationRequestRecipient, value);
    }

    public string ActivationSupportRecipient
    {
        get => _activationSupportRecipient;
        set => SetProperty(ref _activationSupportRecipient, value);
    }

	public string PlatformApiBaseUrl
    {
        get => _platformApiBaseUrl;
        set => SetProperty(ref _platformApiBaseUrl, value);
    }

    public string PlatformApiKey
    {
        get => _platformApiKey;
        set => SetProperty(ref _platformApiKey, value);
    }


/// <summary>
/// Computed from ActiveFiscalYear, with no field or setter of its own. Setting ActiveFiscalYear
/// raises PropertyChanged only under that name, so bindings on this property are not told to
/// refresh.
/// </summary>
public int AccountingUnitFiscalYear => ActiveFiscalYear;
    public string AccountingUnitCompanyName
    {
        get => _accountingUnitCompanyName;
        set => SetProperty(ref _accountingUnitCompanyName, value);
    }

    public string AccountingUnitInstitutionCode
    {
        get => _accountingUnitInstitutionCode;
        set => SetProperty(ref _accountingUnitInstitutionCode, value);
    }

    public string AccountingUnitName
    {
        get => _accountingUnitName;
        set => SetProperty(ref _accountingUnitName, value);
    }

    public string AccountingUnitCode
    {
        get => _accountingUnitCode;
        set => SetProperty(ref _accountingUnitCode, value);
    }

    public string AccountingUnitOfficerFullName
    {
        get => _accountingUnitOfficerFullName;
        set => SetProperty(ref _accountingUnitOfficerFullName, value);
    }

    public string AccountingUnitOfficerTitle
    {
        get => _accountingUnitOfficerTitle;
        set => SetProperty(ref _accountingUnitOfficerTitle, value);
    }

    public string AccountingUnitOfficerEmail
    {
        get => _accountingUnitOfficerEmail;
        set => SetProperty(ref _accountingUnitOfficerEmail, value);
    }

    public string AccountingUnitTaxId
    {
        get => _accountingUnitTaxId;
        set => SetProperty(ref _accountingUnitTaxId, value);
    }

    public string AccountingUnitDetsisNo
    {
        get => _accountingUnitDetsisNo;
        set => SetProperty(ref _accountingUnitDetsisNo, value);
    }

    public string AccountingUnitKepAddress
    {
        get => _accountingUnitKepAddress;
        set => SetProperty(ref _accountingUnitKepAddress, value);
    }

    /// <summary>
    /// Replacing the whole collection raises PropertyChanged here. Adding or removing items is
    /// reported only by the collection's own CollectionChanged, and edits to an item's properties
    /// raise no event at all.
    /// </summary>
    public ObservableCollection<IncomeStatementGroupNameItem> IncomeStatementGroupNames
    {
        get => _incomeStatementGroupNames;
        set => SetProperty(ref _incomeStatementGroupNames, value);
    }

}

/// <summary>
/// Supplies the default income statement groups: ten entries with two-digit codes 60 through 69 in
/// ascending order.
/// </summary>
public static class IncomeStatementGroupNameDefaults
{
    /// <summary>
    /// Returns a new list with new items on every call, so callers may change them without
    /// affecting later results.
    /// </summary>
    public static List<IncomeStatementGroupNameItem> Create()
    {
        return new List<IncomeStatementGroupNameItem>
        {
            new() { GrupKodu = "60", GrupAdi = "Brüt Satışlar" },
            new() { GrupKodu = "61", GrupAdi = "Satış İndirimleri (-)" },
            new() { GrupKodu = "62", GrupAdi = "Satışların Maliyeti (-)" },
            new() { GrupKodu = "63", GrupAdi = "Faaliyet Giderleri (-)" },
            new() { GrupKodu = "64", GrupAdi = "Diğer Faaliyetlerden Olağan Gelir ve Karlar" },
            new() { GrupKodu = "65", GrupAdi = "Diğer Faaliyetlerden Olağan Gider ve Zararlar (-)" },
            new() { GrupKodu = "66", GrupAdi = "Finansman Giderleri (-)" },
            new() { GrupKodu = "67", GrupAdi = "Olağandışı Gelir ve Karlar" },
            new() { GrupKodu = "68", GrupAdi = "Olağandışı Gider ve Zararlar (-)" },
            new() { GrupKodu = "69", GrupAdi = "Dönem Net Karı (Zararı)" }
        };
    }
}

/// <summary>
/// A mutable pair of group code and group name that, unlike the settings classes, raises no change
/// notifications.
/// </summary>
public sealed class IncomeStatementGroupNameItem
{
    public string GrupKodu { get; set; } = string.Empty;
    public string GrupAdi { get; set; } = string.Empty;
}
