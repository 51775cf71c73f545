using System.IO;

namespace Calritix.Platform.Common.Paths;

/// <summary>
/// ProductName parametre geçer, path mantığı tüm solution'larda tek kaynak.
///
/// Vendor "Calritix", ürün adı ise argüman olarak verilir.
/// </summary>
public static class CalritixAppPaths
{
    private const string Vendor = "Calritix";

    /// <summary>
    /// {AppData}\Calritix\{product} — Windows'ta Roaming profile, kullanıcı bazlı ürün verileri
    /// </summary>
    public static string GetApplicationDataRoot(string product)
    {
        // Null or whitespace throws. The product name becomes a single path segment under the
        // vendor folder.
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Vendor,
            product);
    }

    /// <summary>
    /// {CommonApplicationData}\Calritix\{product} — Windows'ta makine-geneli ürün verileri
    /// </summary>
    public static string GetCommonApplicationDataRoot(string product)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Vendor,
            product);
    }

    /// <summary>
    /// Servisin kalıcı verisi için.
    ///
    /// Windows'ta makine-geneli CommonApplicationData,
    /// diğer platformlarda kullanıcı dizini (ApplicationData).
    /// </summary>
    public static string GetServicePersistentDataRoot(string product)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        // Same product yields different roots per OS: machine-wide on Windows, per-user elsewhere.
        return OperatingSystem.IsWindows()
            ? GetCommonApplicationDataRoot(product)
            : GetApplicationDataRoot(product);
    }

    /// <summary>
    /// Uygulama dizininin yanında duran şifreli provizyon dosyasının yolu.
    /// </summary>
    public static string GetProvisioningFilePath()
        => Path.Combine(AppContext.BaseDirectory, "calritix-provisioning.enc");
}
