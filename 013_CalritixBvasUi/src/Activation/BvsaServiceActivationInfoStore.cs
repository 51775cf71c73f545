using System;
using System.IO;
using System.Text.Json;

using Calritix.Platform.ActivationClient;

namespace Calritix.Bvas.Ui.Activation;

/// <summary>
/// Keeps the service activation info as JSON next to the licence file (as the DED desktop's store
/// does).
/// </summary>
public sealed class BvsaServiceActivationInfoStore : IServiceActivationInfoStore
{
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	private static string FilePath => Path.Combine(ActivationFileLocator.Directory, "service-activation-info.json");

	/// <summary>
	/// A missing, unreadable or malformed file gives null.
	/// </summary>
	public ServiceActivationInfo? TryRead()
	{
		try
		{
			if (!File.Exists(FilePath)) return null;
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
			Directory.CreateDirectory(ActivationFileLocator.Directory);
			File.WriteAllText(FilePath, JsonSerializer.Serialize(info, JsonOptions));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}
}
