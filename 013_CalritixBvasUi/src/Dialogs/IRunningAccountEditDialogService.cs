/*
 * Dialog contract: an optional running account goes in, and an account or null comes out.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public interface IRunningAccountEditDialogService
{
    Task<RunningAccount?> ShowAsync(RunningAccount? existing);
}
