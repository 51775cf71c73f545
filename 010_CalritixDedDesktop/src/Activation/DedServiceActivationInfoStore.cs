/*
 * Stores one ServiceActivationInfo as indented JSON in a fixed file under
 * ActivationFileLocator.Directory. TryRead returns null when the file is missing, unreadable or
 * not valid JSON, so callers treat all three cases as "no stored info". Save creates the folder
 * first and ignores I/O and access errors, so a failed write goes unreported to the caller.
 */
using System.IO;
using System.Text.Json;
using Calritix.Platform.ActivationClient;

namespace Calritix.Ded.Desktop.Activation;

public sealed class DedServiceActivationInfoStore : IServiceActivationInfoStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Evaluated on every access, so it follows the current value of
    /// ActivationFileLocator.Directory.
    /// </summary>
    private static string FilePath => Path.Combine(ActivationFileLocator.Directory, "service-activation-info.json");

    public ServiceActivationInfo? TryRead()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<ServiceActivationInfo>(json, JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(ServiceActivationInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        try
        {
            // Without this, WriteAllText throws when the folder doesn't exist yet; the call does
            // nothing if it already exists.
            Directory.CreateDirectory(ActivationFileLocator.Directory);
            var json = JsonSerializer.Serialize(info, JsonOptions);
            File.WriteAllText(FilePath, json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
