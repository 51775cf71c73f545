namespace Calritix.Platform.Common.Sms;

/// <summary>
/// SMS bildirimi için yapılandırma. Bildirim seçenekleri
/// varsayılan olarak AÇIK; IsEnabled varsayılan olarak kapalı.
/// </summary>
public sealed class SmsOptions
{
    /// <summary>
    /// Defaults to false, while each NotifyOn flag below defaults to true.
    /// </summary>
    public bool IsEnabled { get; set; }

    public bool NotifyOnSuccess { get; set; } = true;

    public bool NotifyOnPartialSuccess { get; set; } = true;

    public bool NotifyOnFailure { get; set; } = true;

    public bool NotifyOnConfigurationChange { get; set; } = true;

    public bool NotifyOnDatabaseListChange { get; set; } = true;

    public List<string> DefaultRecipients { get; set; } = new();
}
