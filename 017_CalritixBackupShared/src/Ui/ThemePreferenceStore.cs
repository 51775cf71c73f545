/*
 * Saves and loads the UI's light or dark choice as a small JSON object in theme.json under the
 * application's data folder, and supplies brush colours for each mode. LoadAsync falls back to
 * Light for a missing, unreadable or invalid file. SaveAsync creates the folder and overwrites the
 * file. Both palettes have the same nine keys, so switching theme replaces every brush.
 */
using System.Text.Json;
using Calritix.Platform.Common.Paths;

namespace Calritix.Backup.Shared.Ui;

public enum UiThemeMode
{
    Light,
    Dark
}

/// <summary>Keeps the chosen theme in theme.json under the application's data folder.</summary>
public sealed class ThemePreferenceStore
{
    private readonly string filePath;

    public ThemePreferenceStore(string applicationName)
    {
        // Only the path is computed here; no file or folder is touched until a load or save.
        filePath = Path.Combine(CalritixAppPaths.GetApplicationDataRoot(applicationName), "theme.json");
    }

    /// <summary>A missing or unreadable file gives Light.</summary>
    public async Task<UiThemeMode> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return UiThemeMode.Light;
            }

            await using var stream = File.OpenRead(filePath);
            var preference = await JsonSerializer.DeserializeAsync<ThemePreference>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Enum.IsDefined rejects numbers outside Light and Dark, so {"Mode":5} gives Light; a
            // JSON null also gives Light.
            return preference is not null && Enum.IsDefined(preference.Mode) ? preference.Mode : UiThemeMode.Light;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Exceptions of other kinds, such as cancellation, still propagate.
            return UiThemeMode.Light;
        }
    }

    public async Task SaveAsync(UiThemeMode mode, CancellationToken cancellationToken = default)
    {
        // Creates the data folder on the first save and does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // File.Create replaces any earlier content of the file.
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, new ThemePreference(mode), cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wrapping the mode in a record gives the file the shape {"Mode":n}, with the enum written as
    /// its number by default.
    /// </summary>
    private sealed record ThemePreference(UiThemeMode Mode);
}

/// <summary>Brush colours (#AARRGGBB or #RRGGBB) that the theme manager copies into the application resources.</summary>
public static class ThemeTokenPalette
{
    /// <summary>
    /// Keys name application resources; the values are hex colour strings and are not parsed here.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Light { get; } = new Dictionary<string, string>
    {
        ["ShellBackgroundBrush"] = "#F3F4F6",
        ["SurfaceBrush"] = "#FFFFFF",
        ["PrimaryTextBrush"] = "#1F2937",
        ["SecondaryTextBrush"] = "#6B7280",
        ["DisabledForegroundBrush"] = "#9CA3AF",
        ["AccentBrush"] = "#2563EB",
        ["SuccessBrush"] = "#15803D",
        ["WarningBrush"] = "#B45309",
        ["DangerBrush"] = "#B91C1C",
    };

    /// <summary>
    /// Holds the same keys as Light, so switching in either direction sets every brush.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Dark { get; } = new Dictionary<string, string>
    {
        ["ShellBackgroundBrush"] = "#1E1E1E",
        ["SurfaceBrush"] = "#2B2B2B",
        ["PrimaryTextBrush"] = "#F3F4F6",
        ["SecondaryTextBrush"] = "#A1A1AA",
        ["DisabledForegroundBrush"] = "#6B7280",
        ["AccentBrush"] = "#60A5FA",
        ["SuccessBrush"] = "#4ADE80",
        ["WarningBrush"] = "#FBBF24",
        ["DangerBrush"] = "#F87171",
    };
}
