/*
 * Import summary: total and successful row counts plus per-row errors; HasErrors turns true as
 * soon as one error is listed.
 */
namespace Calritix.Bvas.Core.Models;

public sealed class ImportResult
{
    public int TotalRows { get; set; }
    public int SuccessCount { get; set; }
    public List<ImportRowError> Errors { get; set; } = new();
    public bool HasErrors => Errors.Count > 0;
}

public sealed class ImportRowError
{
    public int RowNumber { get; set; }
    public string? ColumnName { get; set; }
    public string Message { get; set; } = string.Empty;
}
