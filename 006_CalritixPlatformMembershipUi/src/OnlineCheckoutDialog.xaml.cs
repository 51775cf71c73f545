/*
 * Shows a payment page in a WebView2 control inside a modal window and records how it ended. The
 * page loads only after the Loaded handler has initialized the browser core. Navigation handlers
 * then cancel any success or failure redirect, set Outcome and close. The closing handler leaves
 * Outcome as Cancelled unless a redirect or an initialization failure already set it.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Calritix.Platform.Membership.Ui;

/// <summary>
/// Ödeme sayfasını WebView2 içinde açan modal pencere. Başarı ya da
/// başarısızlık yönlendirme adresine gidilince sonucu belirleyip kapanır;
/// sonuç belirlenmeden kapatılırsa <see cref="OnlineCheckoutOutcome.Cancelled"/>
/// olarak kalır.
/// </summary>
public partial class OnlineCheckoutDialog : Syncfusion.Windows.Shared.ChromelessWindow
{
    private const string SuccessRedirectUrlPrefix = "https://checkout.payments.example/success";
    private const string FailureRedirectUrlPrefix = "https://checkout.payments.example/fail";

    private readonly string checkoutUrl;
    private readonly CancellationToken cancellationToken;
    private CancellationTokenRegistration cancellationRegistration;
    private bool outcomeDecided;
    private bool windowClosing;

    public OnlineCheckoutOutcome Outcome { get; private set; } = OnlineCheckoutOutcome.Cancelled;

    public OnlineCheckoutDialog(string checkoutUrl, CancellationToken cancellationToken)
    {
        InitializeComponent();

        this.checkoutUrl = checkoutUrl;
        this.cancellationToken = cancellationToken;

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Token cancellation can fire on any thread, so Close is posted to the dispatcher, and the
        // IsLoaded check skips a window that is no longer loaded.
        cancellationRegistration = cancellationToken.Register(() =>
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (IsLoaded)
                {
                    Close();
                }
            })));

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the window and browser calls
            // below need.
            await Browser.EnsureCoreWebView2Async().ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A failure while the window is already closing is ignored; otherwise it becomes a
            // Failed outcome.
            if (windowClosing)
            {
                return;
            }

            outcomeDecided = true;
            Outcome = OnlineCheckoutOutcome.Failed;
            Close();
            return;
        }

        // The window may close while initialization is pending, so handlers and navigation are
        // skipped then.
        if (windowClosing)
        {
            return;
        }

        Browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
        Browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        Browser.Source = new Uri(checkoutUrl);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Any completed navigation, successful or not, hides the overlay.
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Matching ignores case and only checks the start, so the success prefix followed by a
        // query string also counts.
        if (e.Uri.StartsWith(SuccessRedirectUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            outcomeDecided = true;
            Outcome = OnlineCheckoutOutcome.Succeeded;
            Close();
            return;
        }

        if (e.Uri.StartsWith(FailureRedirectUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            outcomeDecided = true;
            Outcome = OnlineCheckoutOutcome.Failed;
            Close();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Disposing the registration first stops a later token cancellation from posting another
        // Close.
        cancellationRegistration.Dispose();
        windowClosing = true;

        // A decided Succeeded or Failed result is never overwritten here.
        if (!outcomeDecided)
        {
            Outcome = OnlineCheckoutOutcome.Cancelled;
        }

        // CoreWebView2 is null when initialization never finished.
        if (Browser.CoreWebView2 is not null)
        {
            Browser.CoreWebView2.NavigationStarting -= OnNavigationStarting;
            Browser.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
        }
    }
}
