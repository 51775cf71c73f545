/*
 * One generated file of a submission batch, tied to it by BatchId, with its table, row count,
 * status, optional error text and UTC time.
 */
namespace Calritix.Bvas.Core.Entities;

public sealed class BvasSubmissionBatchItem
{
    public int Id { get; set; }
    public int BatchId { get; set; }
    public string TableCode { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int RowCount { get; set; }
    public BvasSubmissionItemStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime GeneratedAtUtc { get; set; }
}
