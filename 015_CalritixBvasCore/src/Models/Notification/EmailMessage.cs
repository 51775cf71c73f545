/*
 * Declares an e-mail message type that has no members.
 */
namespace Calritix.Bvas.Core.Models.Notification;

public sealed class EmailMessage;
