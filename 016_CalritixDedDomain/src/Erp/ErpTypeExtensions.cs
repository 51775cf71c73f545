/*
 * Maps each ErpType to a connection mode, a display label and a set of default source object
 * names, and parses labels back into ErpType. Unmatched values fall back to Netsis for the label,
 * the parse and the source names, and to SQL for the connection mode.
 */
namespace Calritix.Ded.Domain.Erp;

public static class ErpTypeExtensions
{
    public static ErpConnectionMode GetConnectionMode(this ErpType erpType)
    {
        // LogoBulutErp, LogoJHR and Dia use web services; Netsis, Logo and LogoJHROnPremise use
        // SQL.
        return erpType is ErpType.LogoBulutErp or ErpType.LogoJHR or ErpType.Dia
            ? ErpConnectionMode.WebService
            : ErpConnectionMode.Sql;
    }

    public static bool IsWebService(this ErpType erpType) => erpType.GetConnectionMode() == ErpConnectionMode.WebService;

    public static string ToDisplayString(this ErpType erpType) => erpType switch
    {
        ErpType.Netsis => "Netsis",
        ErpType.Logo => "Logo",
        ErpType.LogoBulutErp => "Logo Bulut ERP",
        ErpType.LogoJHR => "Logo J-HR",
        ErpType.LogoJHROnPremise => "Logo J-HR (On Premise)",
        ErpType.Dia => "Dia",
        _ => "Netsis"
    };

    /// <summary>
    /// Inverts ToDisplayString for every named member, with Netsis reached through the fallback;
    /// matching is exact and case-sensitive, so "logo" or an empty string yields Netsis.
    /// </summary>
    public static ErpType ParseDisplayString(string display) => display switch
    {
        "Logo" => ErpType.Logo,
        "Logo Bulut ERP" => ErpType.LogoBulutErp,
        "Logo J-HR" => ErpType.LogoJHR,
        "Logo J-HR (On Premise)" => ErpType.LogoJHROnPremise,
        "Dia" => ErpType.Dia,
        _ => ErpType.Netsis
    };

    /// <summary>
    /// Tuple order is personnel list source, personnel info source, monthly payroll table, payroll
    /// definition table; the Netsis fallback equals the Payroll*Name defaults in
    /// ApplicationSettings.
    /// </summary>
    public static (
        string PersonnelListQuerySource,
        string PersonnelInfoQuerySource,
        string MonthlyPayrollTable,
        string PayrollDefinitionTable) GetDefaultSourceNames(this ErpType erpType) => erpType switch
    {
        ErpType.Logo => ("LOGO_PERSONEL_LISTE_VIEW", "LOGO_PERSONEL_BILGI_VIEW", "LOGO_PUANTAJ", "LOGO_KAZANC_KESINTI"),
        ErpType.LogoBulutErp => ("LOGO_BULUT_PERSONEL_SERVICE", "LOGO_BULUT_PERSONEL_BILGI_SERVICE", "LOGO_BULUT_PUANTAJ_SERVICE", "LOGO_BULUT_KAZANC_KESINTI_SERVICE"),
        ErpType.LogoJHR => ("LOGO_JHR_PERSONEL_SERVICE", "LOGO_JHR_PERSONEL_BILGI_SERVICE", "LOGO_JHR_PUANTAJ_SERVICE", "LOGO_JHR_KAZANC_KESINTI_SERVICE"),
        ErpType.LogoJHROnPremise => ("LOGO_JHR_PERSONEL_LISTE_VIEW", "LOGO_JHR_PERSONEL_BILGI_VIEW", "LOGO_JHR_PUANTAJ", "LOGO_JHR_KAZANC_KESINTI"),
        ErpType.Dia => ("DIA_PERSONEL_LISTE_SERVICE", "DIA_PERSONEL_BILGI_SERVICE", "DIA_PUANTAJ_SERVICE", "DIA_KAZANC_KESINTI_SERVICE"),
        _ => ("ATA_W_PERSONEL_LISTE_KESTAKIP", "ATA_W_PERSONELBILGI", "TBLPUANTAJ", "KYKM_AD")
    };
}
