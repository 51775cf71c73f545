/*
 * One email file, given by path or bytes, attached or inline.
 */
namespace Calritix.Platform.Common.Email;

public sealed record EmailAttachment(
    string FileName,
    string ContentType,
    string? FilePath = null,
    byte[]? Content = null,
    bool IsInline = false,
    string? ContentId = null);
