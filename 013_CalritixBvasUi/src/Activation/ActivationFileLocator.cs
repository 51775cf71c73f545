/*
 * Works out where the activation license file lives under the per-user application data root. On
 * first use of the class, it copies a license from the older folder name into the new folder when
 * only the old copy exists.
 */
using System;
using System.IO;

using Calritix.Platform.Common.Paths;

namespace Calritix.Bvas.Ui.Activation;

internal static class ActivationFileLocator
{
	private const string LegacyFolderName = "Bvsa";
	private const string FolderName = "Bvas";
	private const string FileName = "calritix-activation.alf";

	public static string Directory { get; } = CalritixAppPaths.GetApplicationDataRoot(FolderName);
	public static string FilePath { get; } = Path.Combine(Directory, FileName);

	/// <summary>
	/// Static field initializers run before this body, so Directory and FilePath are already set
	/// when migration runs. Migration finishes before any caller can probe the file.
	/// </summary>
	static ActivationFileLocator() => MigrateFromLegacyFolderIfPresent();

	private static void MigrateFromLegacyFolderIfPresent()
	{
		try
		{
			// A file already in the new folder wins, and the legacy copy is then ignored.
			if (File.Exists(FilePath)) return;
			var legacyDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calritix", LegacyFolderName);
			var legacyFilePath = Path.Combine(legacyDirectory, FileName);
			if (!File.Exists(legacyFilePath)) return;

			System.IO.Directory.CreateDirectory(Directory);
			// If a file appears at the target in the meantime, overwrite:false makes Copy throw,
			// and the catch below absorbs it.
			File.Copy(legacyFilePath, FilePath, overwrite: false);
		}
		catch
		{
			// Migration best-effort: eski dosya kilitliyse yeni kurulum sessizce var sayilanla basliyor.
		}
	}
}
