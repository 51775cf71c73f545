/*
 * Option enums for email settings: provider, authentication, transport security and recipient
 * field, each member carrying a Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Platform.Common.Email;

/// <summary>
/// Member order sets the numeric values, 0 for StandardSmtp up to 4 for Yandex, so reordering
/// changes them.
/// </summary>
public enum EmailProviderKind
{
  [Display( Name = "Standart SMTP" )]
  StandardSmtp,

  [Display( Name = "GoDaddy" )]
  GoDaddy,

  [Display( Name = "Office 365" )]
  Office365,

  [Display( Name = "Google" )]
  Google,

  [Display( Name = "Yandex" )]
  Yandex
}

/// <summary>
/// None is 0, so a default value means no authentication.
/// </summary>
public enum EmailAuthenticationMode
{
  [Display( Name = "Kimlik doğrulama yok" )]
  None,

  [Display( Name = "Kullanıcı adı ve parola" )]
  Password,

  [Display( Name = "OAuth 2.0" )]
  OAuth2
}

/// <summary>
/// None is 0, so a default value means no transport security.
/// </summary>
public enum EmailSecurityMode
{
  [Display( Name = "Güvenlik yok" )]
  None,

  [Display( Name = "STARTTLS" )]
  StartTls,

  [Display( Name = "STARTTLS varsa kullan" )]
  StartTlsWhenAvailable,

  [Display( Name = "SSL/TLS" )]
  SslOnConnect
}

/// <summary>
/// To is 0, so a default value means a main recipient.
/// </summary>
public enum EmailRecipientKind
{
  [Display( Name = "Alıcı" )]
  To,

  [Display( Name = "Bilgi" )]
  Cc,

  [Display( Name = "Gizli bilgi" )]
  Bcc
}
