/*
 * Holds one company's account record: its code, full name, tax number and office, and bank branch
 * with IBAN.
 */
using System;

namespace Calritix.Bvas.Core.Entities
{    public sealed class RunningAccount
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string TaxId { get; set; } = string.Empty;
        public string BankBranchName { get; set; } = string.Empty;
        public string Iban { get; set; } = string.Empty;
        public string TaxOffice { get; set; } = string.Empty;
        /// <summary>
        /// New accounts start active. CreatedAtUtc has no default and keeps DateTime.MinValue until
        /// set.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAtUtc { get; set; }
    }
}
