/*
 * Contract for sending a message, or only testing the given email options, asynchronously and
 * cancellably.
 */
namespace Calritix.Platform.Common.Email;

public interface IEmailSender
{
  Task SendAsync( EmailOptions options, EmailMessage message, CancellationToken cancellationToken = default );

  Task TestAsync( EmailOptions options, CancellationToken cancellationToken = default );
}
