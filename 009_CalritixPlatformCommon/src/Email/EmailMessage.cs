/*
 * Holds one outgoing email; null overrides and an empty recipient list fall back to the sender
 * options.
 */
namespace Calritix.Platform.Common.Email;

public sealed class EmailMessage
{
    public string Subject { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public bool IsBodyHtml { get; set; }

    public string? FromAddressOverride { get; set; }

    public string? FromDisplayNameOverride { get; set; }

    public string? ReplyToAddressOverride { get; set; }

    /// <summary>
    /// When non-empty, this replaces the default recipients entirely; the two lists are never
    /// merged.
    /// </summary>
    public List<EmailRecipient> Recipients { get; set; } = new();

    public List<EmailAttachment> Attachments { get; set; } = new();
}
