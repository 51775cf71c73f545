/*
 * An uploaded file for a fiscal year: name, stored path, size in bytes, UTC upload time and active
 * flag.
 */
namespace Calritix.Bvas.Core.Entities;

public sealed class NotesDocument
{
    public int Id { get; set; }
    public int FiscalYear { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public DateTime UploadedAtUtc { get; set; }
    public bool IsActive { get; set; }
}
