using System;
using System.Collections.Generic;
namespace Calritix.Bvas.Core.Bvas;

/// <summary>
/// Ay seçeneği: <see cref="Value"/> takvim ayı (1-12), <see cref="Display"/> Türkçe ay adı.
/// Varsayılan değer içinde bulunulan aydır.
/// </summary>
public sealed record AyOption(int Value, string Display)
{
    /// <summary>
    /// The list is ordered by Value, so the index equals Value minus 1.
    /// </summary>
    public static IReadOnlyList<AyOption> All { get; } = new List<AyOption>
    {
        new(Value: 1,  Display: "Ocak"),
        new(Value: 2,  Display: "Şubat"),
        new(Value: 3,  Display: "Mart"),
        new(Value: 4,  Display: "Nisan"),
        new(Value: 5,  Display: "Mayıs"),
        new(Value: 6,  Display: "Haziran"),
        new(Value: 7,  Display: "Temmuz"),
        new(Value: 8,  Display: "Ağustos"),
        new(Value: 9,  Display: "Eylül"),
        new(Value: 10, Display: "Ekim"),
        new(Value: 11, Display: "Kasım"),
        new(Value: 12, Display: "Aralık"),
    };

    /// <summary>
    /// Uses the local machine clock, so the default month depends on the host's time zone.
    /// </summary>
    public static int GetDefault() => DateTime.Now.Month;
}
