/*
 * Holds every user-configurable setting in one mutable object, with defaults that apply when a
 * value is absent. System.Text.Json reads and writes the enum settings as their names. ERP
 * connection details live in the nested SqlErp and WebServiceErp objects. The flat Erp* and Dia*
 * properties are JsonIgnore pass-throughs to those objects, so they never appear in the serialized
 * form but read and write the same values. The remaining settings cover deduction defaults,
 * payroll source names, document storage, activation mail and contact data, platform API access
 * and state flags.
 */
using Calritix.Ded.Domain.Erp;
using Calritix.Platform.Common.Paths;
using System.Text.Json.Serialization;

namespace Calritix.Ded.Domain.Settings;

public sealed class ApplicationSettings
{
    public string ServerName { get; set; } = ".";

    public string KestakipDatabaseName { get; set; } = "KESTAKIP";

    public string KestakipPort { get; set; } = "1433";

    /// <summary>
    /// Stored as the enum name, such as "MSSQL", instead of its number, so the JSON stays readable
    /// and survives a reordering of members.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public KestakipDbProvider KestakipProvider { get; set; } = KestakipDbProvider.MSSQL;

    public bool UseIntegratedSecurity { get; set; } = true;

    public string SqlUserName { get; set; } = string.Empty;

    public string SqlPassword { get; set; } = string.Empty;

    public bool TrustServerCertificate { get; set; } = true;

    public bool Encrypt { get; set; }

    public string LastUserName { get; set; } = string.Empty;

    public bool RememberMe { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ErpType ErpType { get; set; } = ErpType.Netsis;

    /// <summary>
    /// Kept separately from ErpType; nothing here keeps it in step with
    /// ErpType.GetConnectionMode(), so callers set both.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ErpConnectionMode ErpConnectionMode { get; set; } = ErpConnectionMode.Sql;

    public SqlErpConnectionSettings SqlErp { get; set; } = new();

    public WebServiceErpConnectionSettings WebServiceErp { get; set; } = new();

    /// <summary>
    /// Always reads "MSSQL" and discards any assignment; it is not serialized.
    /// </summary>
    [JsonIgnore]
    public string ErpProvider
    {
        get => "MSSQL";
        set { }
    }

    /// <summary>
    /// This and the Erp* properties after it forward to SqlErp, so replacing the SqlErp object
    /// changes what they return.
    /// </summary>
    [JsonIgnore]
    public string ErpServerName { get => SqlErp.ServerName; set => SqlErp.ServerName = value; }

    [JsonIgnore]
    public string ErpPort { get => SqlErp.Port; set => SqlErp.Port = value; }

    [JsonIgnore]
    public string Per9DatabaseName { get => SqlErp.DatabaseName; set => SqlErp.DatabaseName = value; }

    [JsonIgnore]
    public bool ErpUseIntegratedSecurity { get => SqlErp.UseIntegratedSecurity; set => SqlErp.UseIntegratedSecurity = value; }

    [JsonIgnore]
    public bool ErpTrustServerCertificate { get => SqlErp.TrustServerCertificate; set => SqlErp.TrustServerCertificate = value; }

    [JsonIgnore]
    public bool ErpEncrypt { get => SqlErp.Encrypt; set => SqlErp.Encrypt = value; }

    [JsonIgnore]
    public string ErpSqlUserName { get => SqlErp.UserName; set => SqlErp.UserName = value; }

    [JsonIgnore]
    public string ErpSqlPassword { get => SqlErp.Password; set => SqlErp.Password = value; }

    /// <summary>
    /// The Dia* properties and WebServiceApiKey forward to WebServiceErp; ApiSecret, TokenUrl and
    /// Scope have no flat alias.
    /// </summary>
    [JsonIgnore]
    public string DiaServiceUrl { get => WebServiceErp.BaseUrl; set => WebServiceErp.BaseUrl = value; }

    [JsonIgnore]
    public string DiaCompanyCode { get => WebServiceErp.CompanyCode; set => WebServiceErp.CompanyCode = value; }

    [JsonIgnore]
    public string DiaUserName { get => WebServiceErp.UserName; set => WebServiceErp.UserName = value; }

    [JsonIgnore]
    public string DiaPassword { get => WebServiceErp.Password; set => WebServiceErp.Password = value; }

    [JsonIgnore]
    public string WebServiceApiKey { get => WebServiceErp.ApiKey; set => WebServiceErp.ApiKey = value; }

    public bool SyncPersonelOnStartup { get; set; } = true;

    public bool AllowClosingFileWithRemainingDebt { get; set; } = true;

    /// <summary>
    /// These amount defaults start at zero when not configured.
    /// </summary>
    public decimal DefaultKykRate { get; set; }

    public decimal DefaultFixedDeductionAmount { get; set; }

    public decimal MinimumIncomeProtectionAmount { get; set; }

    /// <summary>
    /// The four payroll source names default to the Netsis values from GetDefaultSourceNames;
    /// nothing here updates them when ErpType changes.
    /// </summary>
    public string PayrollEarningsViewName { get; set; } = "ATA_W_PERSONEL_LISTE_KESTAKIP";

    public string PayrollInfoViewName { get; set; } = "ATA_W_PERSONELBILGI";

    public string PayrollMonthlyTableName { get; set; } = "TBLPUANTAJ";

    public string PayrollDefinitionTableName { get; set; } = "KYKM_AD";

    public bool IncludeTip2InCalculation { get; set; } = true;

    /// <summary>
    /// Evaluated on construction as a Documents folder under the Ded application data root; a value
    /// present in deserialized JSON replaces it.
    /// </summary>
    public string DocumentStoragePath { get; set; } = Path.Combine(CalritixAppPaths.GetApplicationDataRoot("Ded"), "Documents");

    public bool DeleteSourceFileAfterUpload { get; set; }

    /// <summary>
    /// Nested settings start as new instances carrying their own defaults.
    /// </summary>
    public LogoJhrExportSettings LogoJhrExport { get; set; } = new();

    public string ActivationSmtpHost { get; set; } = string.Empty;

    public int ActivationSmtpPort { get; set; } = 587;

    public bool ActivationSmtpUseSsl { get; set; } = true;

    public string ActivationSmtpUsername { get; set; } = string.Empty;

    public string ActivationSmtpPassword { get; set; } = string.Empty;

    public string ActivationSmtpFrom { get; set; } = string.Empty;

    public string ActivationRequestRecipient { get; set; } = string.Empty;

    public string ActivationSupportRecipient { get; set; } = string.Empty;

    public string PlatformApiBaseUrl { get; set; } = string.Empty;

    public string PlatformApiKey { get; set; } = string.Empty;

    public string ActivationCompanyName { get; set; } = string.Empty;

    public string ActivationCompanyTitle { get; set; } = string.Empty;

    public string ActivationAuthorizedPerson { get; set; } = string.Empty;

    public string ActivationPhone { get; set; } = string.Empty;

    public string ActivationEmail { get; set; } = string.Empty;

    /// <summary>
    /// Plain state flags with no logic here; each is false by default.
    /// </summary>
    public bool IsConfigured { get; set; }

    public bool IsActivated { get; set; }

    public bool IsDarkTheme { get; set; }
}
