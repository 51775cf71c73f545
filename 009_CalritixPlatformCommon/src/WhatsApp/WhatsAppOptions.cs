namespace Calritix.Platform.Common.WhatsApp;

/// <summary>
/// WhatsApp bildirimi için yapılandırma. Bildirim seçenekleri
/// varsayılan olarak AÇIK; IsEnabled varsayılan olarak kapalı (opt-in).
/// </summary>
public sealed class WhatsAppOptions
{
    /// <summary>
    /// Defaults to false while every NotifyOn flag defaults to true. A new instance has all event
    /// kinds selected but the channel itself off.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// İşlem başarıyla tamamlandığında mesaj at (default: true).
    /// </summary>
    public bool NotifyOnSuccess { get; set; } = true;

    /// <summary>
    /// İşlem kısmen başarılı olduğunda mesaj at (default: true).
    /// </summary>
    public bool NotifyOnPartialSuccess { get; set; } = true;

    /// <summary>
    /// İşlem tamamen fail olduğunda mesaj at (default: true).
    /// </summary>
    public bool NotifyOnFailure { get; set; } = true;

    /// <summary>
    /// Yapılandırma değiştiğinde mesaj at (default: true).
    /// </summary>
    public bool NotifyOnConfigurationChange { get; set; } = true;

    /// <summary>
    /// Veritabanı listesi değiştiğinde mesaj at (default: true).
    /// </summary>
    public bool NotifyOnDatabaseListChange { get; set; } = true;

    /// <summary>
    /// Varsayılan alıcı WhatsApp numaraları.
    /// </summary>
    public List<string> DefaultRecipients { get; set; } = new();
}
