using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Dosya seçimi + firma bilgisini barındıran immutable sonuç.
/// </summary>
public sealed record ImportSourceSelection(
    string FilePath,
    int CompanyId,
    string? CompanyName);
