/*
 * Answers ERP queries from data held in a repository for one fixed company id, instead of from a
 * remote system. ExecuteQueryAsync takes "yil" (required) and "donem" (optional) from the
 * parameters and passes them with the query id to the repository. TestConnectionAsync always
 * reports success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Integration.Manual
{
    public sealed class ManualExcelErpConnector : IErpConnector
    {
        private readonly IManualErpDataRepository _repository;
        private readonly int _companyId;

        public ManualExcelErpConnector(IManualErpDataRepository repository, int companyId)
        {
            _repository = repository;
            _companyId = companyId;
        }

        public string ErpType => "Manual";

        public Task<bool> TestConnectionAsync(CancellationToken ct = default) => Task.FromResult(true);

        public async Task<DataTable> ExecuteQueryAsync(
            string queryId,
            IReadOnlyDictionary<string, object>? parameters = null,
            CancellationToken ct = default)
        {
            // A missing, null or absent parameters dictionary throws ArgumentException here.
            var yil = ReadInt(parameters, "yil") ?? throw new ArgumentException("Manuel ERP sorgusu için 'yil' parametresi zorunlu.", nameof(parameters));
            // Left null when absent, and passed on as null.
            var donem = ReadInt(parameters, "donem");

            return await _repository.GetAsync(_companyId, queryId, yil, donem, ct);
        }

        private static int? ReadInt(IReadOnlyDictionary<string, object>? parameters, string key)
        {
            if (parameters == null || !parameters.TryGetValue(key, out var v) || v == null) return null;
            // Convert.ToInt32 accepts boxed numbers and numeric strings, e.g. "2024" gives 2024. A
            // non-numeric string throws FormatException.
            return Convert.ToInt32(v);
        }
    }
}
