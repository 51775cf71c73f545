using System.ComponentModel;

namespace Calritix.Bvas.Core.Interfaces.Connectivity;

/// <summary>
/// Uygulama veritabanı ve ERP bağlantılarının doğrulanma durumunu tutar.
/// </summary>
public interface IConnectivityState : INotifyPropertyChanged
{
    /// <summary>
    /// Uygulama veritabanı bağlantısı doğrulandıysa true.
    /// </summary>
    bool IsApplicationDatabaseVerified { get; }

    /// <summary>
    /// ERP bağlantısı doğrulandıysa true.
    /// </summary>
    bool IsErpVerified { get; }

    /// <summary>
    /// Uygulama veritabanı doğrulama durumunu günceller.
    /// </summary>
    void SetApplicationDatabaseVerified(bool value);

    /// <summary>
    /// ERP doğrulama durumunu günceller.
    /// </summary>
    void SetErpVerified(bool value);
}
