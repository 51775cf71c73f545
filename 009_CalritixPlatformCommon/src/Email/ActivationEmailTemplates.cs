using System.Net;
using System.Text;

namespace Calritix.Platform.Common.Email;

public static class ActivationEmailTemplates
{
    /// <summary>
    /// HTML body of the password reset mail. The code and the product name are HTML-encoded.
    /// </summary>
    public static string BuildPasswordResetCodeHtml(string code, string productName)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html lang=\"tr\"><body style=\"font-family:Segoe UI,Arial,sans-serif;color:#242424;\">");
        builder.AppendLine($"<h2>{WebUtility.HtmlEncode(productName)} - Parola Sıfırlama</h2>");
        builder.AppendLine("<p>Parolanızı sıfırlamak için aşağıdaki kodu uygulamadaki ilgili alana girin. Kod 15 dakika geçerlidir.</p>");
        builder.AppendLine($"<p style=\"font-size:24px;font-weight:600;font-family:Consolas,monospace;letter-spacing:4px;\">{WebUtility.HtmlEncode(code)}</p>");
        builder.AppendLine("<p style=\"color:#616161;\">Bu talebi siz yapmadıysanız bu e-postayı dikkate almayın.</p>");
        builder.AppendLine("</body></html>");
        return builder.ToString();
    }
}
