using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Integration.Erp;
using Calritix.Bvas.Integration.Manual;

namespace Calritix.Bvas.Integration;

/// <summary>
/// Picks the ERP source of a company's fiscal year from its stored setting: manual / e-Defter data
/// kept in the application database, or the Netsis / Logo SQL Server database.
/// </summary>
public sealed class ErpConnectorFactory : IErpConnectorFactory
{
    private readonly IFiscalYearErpSettingRepository _settingRepository;
    private readonly IManualErpDataRepository _manualErpDataRepository;
    private readonly Func<FiscalYearErpSetting, IErpConnector>? _sqlConnectorFactory;

    /// <param name="sqlConnectorFactory">Builds the connector for a SQL setting; null uses <see cref="SqlErpConnector"/>.</param>
    public ErpConnectorFactory(
        IFiscalYearErpSettingRepository settingRepository,
        IManualErpDataRepository manualErpDataRepository,
        Func<FiscalYearErpSetting, IErpConnector>? sqlConnectorFactory)
    {
        _settingRepository = settingRepository;
        _manualErpDataRepository = manualErpDataRepository;
        _sqlConnectorFactory = sqlConnectorFactory;
    }

    /// <summary>
    /// Throws InvalidOperationException when the year has no ERP setting; the three-year reports
    /// treat that year as unreachable.
    /// </summary>
    public async Task<IErpConnector> CreateAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        var setting = await _settingRepository.GetByFiscalYearAsync(companyId, fiscalYear, ct)
            ?? throw new InvalidOperationException($"{fiscalYear} mali yılı için ERP bağlantı ayarı tanımlı değil.");

        if (IsManual(setting))
        {
            return new ManualExcelErpConnector(_manualErpDataRepository, companyId);
        }

        return _sqlConnectorFactory?.Invoke(setting) ?? new SqlErpConnector(setting);
    }

    public static bool IsManual(FiscalYearErpSetting setting) =>
        setting.ErpConnectionMode == ErpConnectionMode.Manual || setting.ErpType == ErpType.EDefter;
}
