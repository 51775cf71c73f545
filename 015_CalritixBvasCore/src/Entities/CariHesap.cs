/*
 * Mutable data holder for one account tied to a company, where every string starts empty instead
 * of null and nothing here checks the values.
 */
namespace Calritix.Bvas.Core.Entities;

public sealed class CariHesap
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public string HesapKodu { get; set; } = string.Empty;
    public string AdSoyad { get; set; } = string.Empty;
    public string TcVergiKimlikNo { get; set; } = string.Empty;
    public string BankaSubeAdi { get; set; } = string.Empty;
    public string Iban { get; set; } = string.Empty;
    public string VergiDairesi { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so new instances start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
}
