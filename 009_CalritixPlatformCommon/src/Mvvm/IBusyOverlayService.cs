/*
 * Contract for a busy overlay: Show with a message, Hide, and read the current state.
 */
namespace Calritix.Platform.Common.Mvvm;

public interface IBusyOverlayService
{
  bool IsBusy { get; }

  string BusyMessage { get; }

  void Show( string message );

  void Hide();
}
