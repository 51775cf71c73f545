namespace Calritix.Platform.ContactPreferences.Ui;

/// <summary>
/// Combobox item — mapped from the short code value (Email/Sms/WhatsApp) with a localized label.
/// </summary>
public sealed record ContactMethodOption(string Value, string Label);
