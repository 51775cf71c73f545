/*
 * Builds a stable machine identifier from one machine ID joined with the host name and hashed. The
 * ID comes from the OS machine ID file on Linux or the platform UUID from ioreg on macOS. When
 * that lookup fails, or on any other system, an ID kept in the application data folder is used
 * instead. Only the first source that yields a value is used, and renaming the host changes the
 * result.
 */
namespace Calritix.Platform.Common.Activation;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public sealed class LinuxMacMachineFingerprintProvider : IMachineFingerprintProvider
{
    /// <summary>
    /// Tried in order, and the first file with non-blank content wins.
    /// </summary>
    private static readonly string[] LinuxMachineIdPaths =
    [
        "/etc/machine-id",
        "/var/lib/dbus/machine-id"
    ];

    /// <summary>
    /// Captures the quoted value of hex digits and hyphens that follows IOPlatformUUID = in the
    /// ioreg output.
    /// </summary>
    private static readonly Regex MacPlatformUuidPattern = new(
        @"""IOPlatformUUID""\s*=\s*""([0-9A-Fa-f-]+)""",
        RegexOptions.Compiled
    );

    public string GetFingerprint()
    {
        List<string> components = [];

        string? machineId = OperatingSystem.IsLinux()
            ? TryReadLinuxMachineId()
            : OperatingSystem.IsMacOS()
                ? TryReadMacPlatformUuid()
                : null;

        if (!string.IsNullOrWhiteSpace(machineId))
        {
            components.Add(machineId);
        }
        else
        {
            string? fallback = TryReadOrCreatePersistedFallbackId();
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                components.Add(fallback);
            }
        }

        if (components.Count == 0)
        {
            throw new InvalidOperationException(
                "Makine kimliği okunamadı (/etc/machine-id, IOPlatformUUID) ve kalıcı bir yedek kimlik de oluşturulamadı - makine parmak izi üretilemiyor.");
        }

        components.Add(Environment.MachineName);
        // For example, machine ID abc and host box give the seed abc|box, whose SHA-256 is
        // returned as 64 uppercase hex characters.
        string seed = string.Join('|', components);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)));
    }

    private static string? TryReadLinuxMachineId()
    {
        foreach (string path in LinuxMachineIdPaths)
        {
            // Read errors, such as denied access, are swallowed so that the next path is tried.
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                string id = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }
            }
            catch
            {
                // Sonraki yola geç.
            }
        }

        return null;
    }

    private static string? TryReadMacPlatformUuid()
    {
        try
        {
            using Process process = new()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ioreg",
                    Arguments = "-rd1 -c IOPlatformExpertDevice",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            process.Start();

            // Reading all output before WaitForExit keeps the child process from blocking on a
            // full output pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Match match = MacPlatformUuidPattern.Match(output);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch
        {
            // A missing ioreg or a failed launch gives null, which sends GetFingerprint to the
            // fallback ID.
            return null;
        }
    }

    private static string? TryReadOrCreatePersistedFallbackId()
    {
        try
        {
            string dir = Paths.CalritixAppPaths.GetApplicationDataRoot("Common");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "machine-fingerprint-fallback-id.txt");

            if (File.Exists(path))
            {
                string existing = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return existing;
                }
            }

            // A new 32-character hex GUID is written only when no non-blank ID exists yet. Later
            // calls read it back, so the fingerprint stays stable as long as the file survives.
            string created = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, created);
            return created;
        }
        catch
        {
            return null;
        }
    }
}
