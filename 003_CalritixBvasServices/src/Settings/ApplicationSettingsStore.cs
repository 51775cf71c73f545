using System.Text.Json;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;
using Calritix.Platform.Common.Paths;
using Calritix.Platform.Common.Security;

namespace Calritix.Bvas.Services.Settings;

/// <summary>
/// Settings live as JSON in one file under %APPDATA%\Calritix\Bvas, protected with the machine-local
/// key of <see cref="LocalSecretProtector"/> (passwords are part of the settings).
/// </summary>
public sealed class ApplicationSettingsStore : IApplicationSettingsStore
{
    private const string Purpose = "Calritix.Bvas.ApplicationSettings.v1";

    private static readonly string AppDataRoot = CalritixAppPaths.GetApplicationDataRoot("Bvas");
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string SettingsFilePath { get; } = Path.Combine(AppDataRoot, "application-settings.dat");

    /// <summary>
    /// A missing, undecryptable or malformed file yields default settings instead of an exception.
    /// </summary>
    public ApplicationSettings Read()
    {
        if (!File.Exists(SettingsFilePath))
        {
            return new ApplicationSettings();
        }

        try
        {
            var json = LocalSecretProtector.Unprotect(Purpose, File.ReadAllText(SettingsFilePath));
            return JsonSerializer.Deserialize<ApplicationSettings>(json, _jsonOptions) ?? new ApplicationSettings();
        }
        catch
        {
            return new ApplicationSettings();
        }
    }

    public void Write(ApplicationSettings settings)
    {
        Directory.CreateDirectory(AppDataRoot);
        var json = JsonSerializer.Serialize(settings, _jsonOptions);
        File.WriteAllText(SettingsFilePath, LocalSecretProtector.Protect(Purpose, json));
    }
}
