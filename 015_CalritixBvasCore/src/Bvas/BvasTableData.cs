namespace Calritix.Bvas.Core.Bvas;

/// <summary>
/// Bir BVAS tablosunun dosyasız, önizleme amaçlı satır verisi.
/// <paramref name="Headers"/> ile <paramref name="Rows"/>, aynı exporter'ın CSV'sine yazdığı
/// değerlerle aynıdır — ayrı bir önizleme SELECT'i yoktur, önizleme = exporter.
/// </summary>
public sealed record BvasTableData(string[] Headers, IReadOnlyList<string[]> Rows);
