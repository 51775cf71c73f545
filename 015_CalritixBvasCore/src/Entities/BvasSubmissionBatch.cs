/*
 * Describes one versioned submission batch for a fiscal year. It owns its item list and derives a
 * display name and an archive zip path from its stored fields.
 */
using Calritix.Bvas.Core.Entities;
using System;
using System.Collections.Generic;

namespace Calritix.Bvas.Core.Entities
{
    public class BvasSubmissionBatch
    {
        public int Id { get; set; }
        public int FiscalYear { get; set; }
        public string PeriodLabel { get; set; } = string.Empty;
        public int Version { get; set; }
        public BvasSubmissionBatchStatus Status { get; set; }
        public BvasSubmissionBatchType BatchType { get; set; }
        public string OutputFolderPath { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        public bool IsArchived { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string? Notes { get; set; }

        /// <summary>
        /// Joins year, version and label; for example, year Y, version 3 and label L give "Y - v3
        /// (L)".
        /// </summary>
        public string DisplayName => $"{FiscalYear} - v{Version} ({PeriodLabel})";

        /// <summary>
        /// Trailing slashes and backslashes are trimmed first, so "out\batch\" and "out\batch" both
        /// become "out\batch.zip".
        /// </summary>
        public string ArchiveZipPath => OutputFolderPath.TrimEnd('\\', '/') + ".zip";

        public List<BvasSubmissionBatchItem> Items { get; set; } = new List<BvasSubmissionBatchItem>();
    }
}
