/*
 * Reference-counted busy indicator: each Show increments a counter and replaces the message, and
 * the overlay clears only when matching Hide calls bring the count back to zero.
 */
namespace Calritix.Platform.Common.Mvvm;

public sealed class BusyOverlayService : ViewModelBase, IBusyOverlayService
{
    private bool isBusy;
    private string busyMessage = string.Empty;
    private int busyCount;

    public bool IsBusy
    {
        get => isBusy;
        private set => SetProperty(ref isBusy, value);
    }

    public string BusyMessage
    {
        get => busyMessage;
        private set => SetProperty(ref busyMessage, value);
    }

    public void Show(string message)
    {
        busyCount++;
        BusyMessage = message;
        IsBusy = true;
    }

    public void Hide()
    {
        // Clamped at zero so an extra Hide cannot drive the count negative; Show, Show, Hide
        // leaves IsBusy true.
        busyCount = Math.Max(0, busyCount - 1);
        if (busyCount == 0)
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }
}
