/*
 * Outcome of an e-Defter import batch; Basarili 0, Hata 1.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Bvas.Core.Enums;

public enum EDefterImportBatchStatus
{
    [Display(Name = "Başarılı")]
    Basarili = 0,

    [Display(Name = "Hata")]
    Hata = 1,
}
