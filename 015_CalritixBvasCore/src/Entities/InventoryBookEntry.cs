/*
 * One inventory book line for a fiscal year: account name and code with up to four optional detail
 * codes, item type, quantity, unit price, amount and notes. Amount is a stored value and is not
 * computed here.
 */
namespace Calritix.Bvas.Core.Entities;

public sealed class InventoryBookEntry
{
    public int Id { get; set; }
    public int FiscalYear { get; set; }
    public DateTime RecordDate { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string? AccountDetailCode1 { get; set; }
    public string? AccountDetailCode2 { get; set; }
    public string? AccountDetailCode3 { get; set; }
    public string? AccountDetailCode4 { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
}
