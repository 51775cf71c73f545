namespace Calritix.Platform.Membership.Ui;

/// <summary>
/// Çevrimiçi ödeme sayfasını gösteren bileşen: verilen <c>checkoutUrl</c>
/// adresini bir web tarayıcısı penceresinde açar ve sonucu döndürür.
/// </summary>
public interface IOnlineCheckoutPresenter
{
    /// <summary>
    /// Verilen URL'i modal bir pencerede açar; pencere kapandığında
    /// (yönlendirme adresi, iptal düğmesi ya da iptal isteği) sonucu
    /// <see cref="OnlineCheckoutOutcome"/> olarak döner.
    /// </summary>
    Task<OnlineCheckoutOutcome> ShowCheckoutAsync(string checkoutUrl, CancellationToken cancellationToken = default);
}

/// <summary>
/// Çevrimiçi ödeme sonucu: <see cref="Succeeded"/>/<see cref="Failed"/>
/// dışındaki her kapanış (pencereyi kapatmak, <see cref="CancellationToken"/>'ın
/// iptal edilmesi) <see cref="Cancelled"/> sayılır.
/// </summary>
public enum OnlineCheckoutOutcome
{
    /// <summary>
    /// Set only when a navigation starts toward the success redirect prefix.
    /// </summary>
    Succeeded,
    /// <summary>
    /// Also returned when the WebView2 runtime is missing.
    /// </summary>
    Failed,
    Cancelled,
}
