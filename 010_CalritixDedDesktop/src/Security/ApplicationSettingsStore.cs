/*
 * Loads and saves the application settings as indented JSON, encrypted with ProtectedLocalText, in
 * a per-application data folder. Read prefers the current file. Otherwise it migrates the older
 * connections file by deriving the ERP connection mode and saving the result under the new name.
 * With neither file present it returns defaults.
 */
using System.IO;
using System.Text.Json;
using Calritix.Ded.Desktop.Licensing;
using Calritix.Ded.Domain.Erp;
using Calritix.Ded.Domain.Settings;
using Calritix.Platform.Common.Paths;

namespace Calritix.Ded.Desktop.Security;

public sealed class ApplicationSettingsStore
{
    private static readonly string AppDataRoot = CalritixAppPaths.GetApplicationDataRoot("Ded");
    public string SettingsFilePath { get; } = Path.Combine(AppDataRoot, "application-settings.dat");
    private string LegacyFilePath { get; } = Path.Combine(AppDataRoot, "database-connections.dat");
    /// <summary>
    /// The web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public ApplicationSettings Read()
    {
        if (File.Exists(SettingsFilePath))
        {
            return ReadFile(SettingsFilePath);
        }

        if (File.Exists(LegacyFilePath))
        {
            var legacy = ReadFile(LegacyFilePath);
            legacy.ErpConnectionMode = IsWebServiceErp(legacy.ErpType) ? ErpConnectionMode.WebService : ErpConnectionMode.Sql;
            // Writing the migrated settings creates the current file, so later reads no longer
            // reach the legacy branch.
            Write(legacy);
            return legacy;
        }

        return new ApplicationSettings();
    }

    public void Write(ApplicationSettings settings)
    {
        Directory.CreateDirectory(AppDataRoot);
        var json = JsonSerializer.Serialize(settings, _jsonOptions);
        File.WriteAllText(SettingsFilePath, ProtectedLocalText.Protect(json));
    }

    private ApplicationSettings ReadFile(string path)
    {
        try
        {
            var json = ProtectedLocalText.Unprotect(File.ReadAllText(path));
            return JsonSerializer.Deserialize<ApplicationSettings>(json, _jsonOptions) ?? new ApplicationSettings();
        }
        catch
        {
            // Any failure to read, unprotect or parse the file yields default settings instead of
            // an exception.
            return new ApplicationSettings();
        }
    }

    private static bool IsWebServiceErp(ErpType erpType)
        => erpType.IsWebService();
}
