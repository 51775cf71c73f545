/*
 * Logs one import of records into a named table for a company and fiscal year, with an optional
 * period and a seal marker.
 */
using System;

namespace Calritix.Bvas.Core.Entities
{    public sealed class ImportBatch
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public int FiscalYear { get; set; }
        public int? Donem { get; set; }
        public string TableName { get; set; } = string.Empty;
        public string SourceLabel { get; set; } = string.Empty;
        public int RecordCount { get; set; }
        public DateTime ImportedAtUtc { get; set; }

        /// <summary>
        /// IsSealed and SealedAtUtc are set independently, and the timestamp stays null until
        /// assigned.
        /// </summary>
        public bool IsSealed { get; set; }
        public DateTime? SealedAtUtc { get; set; }
    }
}
