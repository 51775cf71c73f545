using System.Text.Json;
using Calritix.Platform.ActivationClient;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Keeps activation runtime state as indented JSON next to the licence file.</summary>
public sealed class BackupActivationRuntimeStateStore : IActivationRuntimeStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(ActivationFileLocator.Directory, "calritix-activation-state.json");

    /// <summary>A missing, unreadable or malformed file gives null, the same as no saved state.</summary>
    public ActivationRuntimeState? TryRead()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            return JsonSerializer.Deserialize<ActivationRuntimeState>(File.ReadAllText(FilePath), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Write failures are ignored; the state is then lost for the next start only.</summary>
    public void Save(ActivationRuntimeState state)
    {
        try
        {
            Directory.CreateDirectory(ActivationFileLocator.Directory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
