/*
 * Status and type enums for submission batches and their items, each carrying a Turkish display
 * name. Explicit values keep the numbers fixed even if members are reordered.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Bvas.Core.Entities;

public enum BvasSubmissionBatchStatus
{
    [Display(Name = "Taslak")]
    Draft = 0,

    [Display(Name = "Oluşturuldu")]
    Created = 1,

    [Display(Name = "Hata")]
    Failed = 2,

    [Display(Name = "Gönderildi")]
    Submitted = 3,
}

public enum BvasSubmissionBatchType
{
    [Display(Name = "Toplu")]
    Toplu = 0,

    [Display(Name = "Tekli")]
    Tekli = 1,
}

/// <summary>
/// The exporters set Success when rows are written, NoData when none are, and Error when input is
/// rejected.
/// </summary>
public enum BvasSubmissionItemStatus
{
    [Display(Name = "Başarılı")]
    Success = 0,

    [Display(Name = "Veri Yok")]
    NoData = 1,

    [Display(Name = "Hata")]
    Error = 2,
}
