/*
 * Holds one organisation's identity and contact data: names, institution and accounting unit
 * codes, the responsible officer, tax and registry numbers, and a KEP address.
 */
using System;

namespace Calritix.Bvas.Core.Entities
{    public sealed class Company
    {
        public int Id { get; set; }
        public string CompanyName { get; set; } = string.Empty;
        public string InstitutionCode { get; set; } = string.Empty;
        public string AccountingUnitName { get; set; } = string.Empty;
        public string AccountingUnitCode { get; set; } = string.Empty;
        public string OfficerFullName { get; set; } = string.Empty;
        public string OfficerTitle { get; set; } = string.Empty;
        public string OfficerEmail { get; set; } = string.Empty;
        public string TaxId { get; set; } = string.Empty;
        public string DetsisNo { get; set; } = string.Empty;
        public string KepAddress { get; set; } = string.Empty;
        /// <summary>
        /// A new company starts active unless this flag is set otherwise.
        /// </summary>
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Has no default, so it keeps DateTime.MinValue until assigned.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }
    }
}
