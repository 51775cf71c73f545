/*
 * Persists activation runtime state as indented JSON in a file beside the license in the
 * activation folder. Reads return null when the file is missing or unreadable or its JSON is
 * malformed. Saves silently drop I/O and access errors, so callers must cope with state that is
 * absent or stale.
 */
using System;
using System.IO;
using System.Text.Json;

using Calritix.Platform.ActivationClient;

namespace Calritix.Bvas.Ui.Activation;

public sealed class BvsaActivationRuntimeStateStore : IActivationRuntimeStateStore
{
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	/// <summary>
	/// The path is computed on each access. The first touch of ActivationFileLocator here also
	/// triggers its legacy-folder migration.
	/// </summary>
	private static string FilePath => Path.Combine(ActivationFileLocator.Directory, "calritix-activation-state.json");

	public ActivationRuntimeState? TryRead()
	{
		try
		{
			if (!File.Exists(FilePath)) return null;
			var json = File.ReadAllText(FilePath);
			return JsonSerializer.Deserialize<ActivationRuntimeState>(json, JsonOptions);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
		{
			return null;
		}
	}

	public void Save(ActivationRuntimeState state)
	{
		try
		{
			Directory.CreateDirectory(ActivationFileLocator.Directory);
			var json = JsonSerializer.Serialize(state, JsonOptions);
			File.WriteAllText(FilePath, json);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}
}
