/*
 * Sends email over SMTP with MailKit, and can test a connection without sending. SendAsync
 * validates the options and builds the whole MIME message first, so bad configuration, recipients
 * or attachments fail before any network connection. It then opens a fresh SmtpClient for each
 * call, connects with the configured TLS mode and timeout, authenticates, sends and quits.
 * TestAsync runs the same validation and connect-and-authenticate step only. Per-message overrides
 * and recipients fall back to the option values, and the client is disposed on every path,
 * including when a step throws.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Calritix.Platform.Common.Email;

public sealed class MailKitEmailSender : IEmailSender
{
    public async Task SendAsync(
        EmailOptions options,
        EmailMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(message);

        ValidateOptions(options);

        MimeMessage mimeMessage = BuildMessage(options, message);

        using SmtpClient client = new();
        // Connecting and logging in happen only after the message has been built; if this step or
        // the send throws, the using declaration still disposes the client.
        await ConnectAndAuthenticateAsync(client, options.Smtp, cancellationToken).ConfigureAwait(false);
        await client.SendAsync(mimeMessage, cancellationToken).ConfigureAwait(false);
        // quit: true sends QUIT to the server before closing, rather than just dropping the
        // socket.
        await client.DisconnectAsync(quit: true, cancellationToken).ConfigureAwait(false);
    }

    public async Task TestAsync(
        EmailOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Only option-level checks run here, so a successful test says nothing about a message's
        // recipients or attachments.
        ValidateOptions(options);

        using SmtpClient client = new();
        await ConnectAndAuthenticateAsync(client, options.Smtp, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(quit: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the message into a MimeMessage by resolving overrides against the options. It throws
    /// InvalidOperationException for missing recipients, blank addresses or attachments without
    /// data.
    /// </summary>
    private static MimeMessage BuildMessage(EmailOptions options, EmailMessage message)
    {
        // Example: a message with one Cc recipient ignores all three default recipients, while a
        // message with none uses all three.
        List<EmailRecipient> recipients = message.Recipients.Count > 0
            ? message.Recipients
            : options.DefaultRecipients;

        if (recipients.Count == 0)
        {
            throw new InvalidOperationException("At least one email recipient is required.");
        }

        MimeMessage result = new()
        {
            Subject = message.Subject
        };

        // A blank but non-null override is not replaced by the option value, because ?? falls back
        // only on null, so CreateMailbox then throws.
        result.From.Add(
            CreateMailbox(
                message.FromAddressOverride ?? options.FromAddress,
                message.FromDisplayNameOverride ?? options.FromDisplayName));

        string? replyTo = message.ReplyToAddressOverride ?? options.ReplyToAddress;
        // Reply-To is optional, so a blank value is skipped rather than passed to CreateMailbox,
        // which would throw.
        if (!string.IsNullOrWhiteSpace(replyTo))
        {
            result.ReplyTo.Add(CreateMailbox(replyTo));
        }

        foreach (EmailRecipient recipient in recipients)
        {
            AddRecipient(result, recipient);
        }

        BodyBuilder bodyBuilder = new();

        // Only one body part is set, so the message is either HTML or plain text, never both
        // alternatives.
        if (message.IsBodyHtml)
        {
            bodyBuilder.HtmlBody = message.Body;
        }
        else
        {
            bodyBuilder.TextBody = message.Body;
        }

        foreach (EmailAttachment attachment in message.Attachments)
        {
            AddAttachment(bodyBuilder, attachment);
        }

        result.Body = bodyBuilder.ToMessageBody();

        return result;
    }

    /// <summary>
    /// Connects before checking the auth mode, so both None and OAuth2 open a connection. OAuth2
    /// then throws NotSupportedException, and every other mode needs a non-blank username and
    /// password.
    /// </summary>
    private static async Task ConnectAndAuthenticateAsync(
        SmtpClient client,
        SmtpEmailSettings settings,
        CancellationToken cancellationToken)
    {
        SecureSocketOptions socketOptions = ToSecureSocketOptions(settings.SecurityMode);
        // Seconds become milliseconds with a floor of one second: 30 gives 30000, while 0 or -5
        // give 1000.
        int timeoutMilliseconds = Math.Max(settings.TimeoutSeconds, 1) * 1000;
        client.Timeout = timeoutMilliseconds;

        await client
            .ConnectAsync(
                settings.Host,
                settings.Port,
                socketOptions,
                cancellationToken)
            .ConfigureAwait(false);

        if (settings.AuthenticationMode == EmailAuthenticationMode.None)
        {
            return;
        }

        if (settings.AuthenticationMode == EmailAuthenticationMode.OAuth2)
        {
            throw new NotSupportedException(
                "OAuth 2.0 authentication is reserved for the provider token flow.");
        }

        if (string.IsNullOrWhiteSpace(settings.UserName) ||
            string.IsNullOrWhiteSpace(settings.Password))
        {
            throw new InvalidOperationException("SMTP username and password are required.");
        }

        await client
            .AuthenticateAsync(settings.UserName, settings.Password, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks only option-level fields; recipients and per-message addresses are checked later in
    /// BuildMessage.
    /// </summary>
    private static void ValidateOptions(EmailOptions options)
    {
        if (!options.IsEnabled)
        {
            throw new InvalidOperationException("Email sending is disabled.");
        }

        if (string.IsNullOrWhiteSpace(options.FromAddress))
        {
            throw new InvalidOperationException("Sender email address is required.");
        }

        if (string.IsNullOrWhiteSpace(options.Smtp.Host))
        {
            throw new InvalidOperationException("SMTP host is required.");
        }

        if (options.Smtp.Port <= 0)
        {
            throw new InvalidOperationException("SMTP port must be greater than zero.");
        }
    }

    private static SecureSocketOptions ToSecureSocketOptions(EmailSecurityMode securityMode)
    {
        // Any value without its own arm, such as an undefined integer cast to the enum, maps to
        // Auto and leaves the TLS choice to MailKit.
        return securityMode switch
        {
            EmailSecurityMode.None => SecureSocketOptions.None,
            EmailSecurityMode.StartTls => SecureSocketOptions.StartTls,
            EmailSecurityMode.StartTlsWhenAvailable => SecureSocketOptions.StartTlsWhenAvailable,
            EmailSecurityMode.SslOnConnect => SecureSocketOptions.SslOnConnect,
            _ => SecureSocketOptions.Auto
        };
    }

    private static MailboxAddress CreateMailbox(
        string address,
        string? displayName = null)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new InvalidOperationException("Email address is required.");
        }

        // Without a display name, the string goes through MailboxAddress.Parse, which also accepts
        // a name-and-address form and throws on malformed input. With a name, the raw address is
        // wrapped directly.
        return string.IsNullOrWhiteSpace(displayName)
            ? MailboxAddress.Parse(address)
            : new MailboxAddress(displayName, address);
    }

    private static void AddRecipient(MimeMessage message, EmailRecipient recipient)
    {
        MailboxAddress mailbox = CreateMailbox(recipient.Address, recipient.DisplayName);

        switch (recipient.Kind)
        {
            case EmailRecipientKind.To:
                message.To.Add(mailbox);
                break;

            case EmailRecipientKind.Cc:
                message.Cc.Add(mailbox);
                break;

            case EmailRecipientKind.Bcc:
                message.Bcc.Add(mailbox);
                break;

            // Reached only by a Kind value outside the three defined ones, for example an integer
            // cast to the enum.
            default:
                throw new InvalidOperationException(
                    $"Unsupported recipient kind: {recipient.Kind}");
        }
    }

    /// <summary>
    /// Inline resources go to LinkedResources so the HTML body can reference them; ordinary
    /// attachments prefer FilePath over Content.
    /// </summary>
    private static void AddAttachment(
        BodyBuilder bodyBuilder,
        EmailAttachment attachment)
    {
        if (attachment.IsInline)
        {
            AddLinkedResource(bodyBuilder, attachment);
            return;
        }

        if (!string.IsNullOrWhiteSpace(attachment.FilePath))
        {
            // With a path, FileName and ContentType are not passed on; the library reads the file
            // itself.
            bodyBuilder.Attachments.Add(attachment.FilePath);
            return;
        }

        if (attachment.Content is null)
        {
            throw new InvalidOperationException(
                "Attachment file path or content is required.");
        }

        // Byte content needs a parsable MIME type string such as application/pdf, because
        // ContentType.Parse throws on a malformed one.
        bodyBuilder.Attachments.Add(
            attachment.FileName,
            attachment.Content,
            ContentType.Parse(attachment.ContentType));
    }

    private static void AddLinkedResource(
        BodyBuilder bodyBuilder,
        EmailAttachment attachment)
    {
        MimeEntity resource;

        // Same precedence as for ordinary attachments: a non-blank path wins and Content is not
        // read.
        if (!string.IsNullOrWhiteSpace(attachment.FilePath))
        {
            resource = bodyBuilder.LinkedResources.Add(attachment.FilePath);
        }
        else
        {
            if (attachment.Content is null)
            {
                throw new InvalidOperationException(
                    "Inline resource file path or content is required.");
            }

            resource = bodyBuilder.LinkedResources.Add(
                attachment.FileName,
                attachment.Content,
                ContentType.Parse(attachment.ContentType));
        }

        // A supplied ContentId replaces the resource's ID so the HTML can reference it as
        // cid:value; a blank one leaves the ID as the library set it.
        if (!string.IsNullOrWhiteSpace(attachment.ContentId))
        {
            resource.ContentId = attachment.ContentId;
        }
    }
}
