/*
 * One address with an optional display name, sent as To, Cc or Bcc.
 */
namespace Calritix.Platform.Common.Email;

public sealed record EmailRecipient(
    string Address,
    string? DisplayName = null,
    EmailRecipientKind Kind = EmailRecipientKind.To);
