/*
 * Turns the baseboard serial, processor ID and disk serial, read through WMI, into a SHA-256 hex
 * fingerprint. GetFingerprint keeps each value that TryReadWmiProperty finds, in that fixed order,
 * appends the machine name, joins them with '|' and hashes the UTF-8 bytes.
 */
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Calritix.Platform.Common.Activation;

[SupportedOSPlatform("windows")]
public sealed class WindowsMachineFingerprintProvider : IMachineFingerprintProvider
{
  public string GetFingerprint()
  {
    List<string> parts = new List<string>();

    string? board = TryReadWmiProperty("Win32_BaseBoard", "SerialNumber");
    string? processor = TryReadWmiProperty("Win32_Processor", "ProcessorId");
    string? disk = TryReadWmiProperty("Win32_DiskDrive", "SerialNumber");

    if (!string.IsNullOrWhiteSpace(board))
    {
      parts.Add(board);
    }

    if (!string.IsNullOrWhiteSpace(processor))
    {
      parts.Add(processor);
    }

    if (!string.IsNullOrWhiteSpace(disk))
    {
      parts.Add(disk);
    }

    // Throws only when all three hardware reads fail, so the machine name alone never forms a
    // fingerprint.
    if (parts.Count == 0)
    {
      throw new System.InvalidOperationException("Hiçbir donanım kimliği okunamadı (anakart/işlemci/disk) - makine parmak izi üretilemiyor.");
    }

    parts.Add(System.Environment.MachineName);

    // Missing values are dropped rather than left blank, so board and disk alone give
    // board|disk|machinename and a different hash.
    string canonical = string.Join('|', parts);
    byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));

    return System.Convert.ToHexString(bytes);
  }

  /// <summary>
  /// Returns the trimmed first non-blank value across all instances, or null when there is none or
  /// the query throws.
  /// </summary>
  private static string? TryReadWmiProperty(string wmiClass, string propertyName)
  {
    try
    {
      using ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {wmiClass}");
      using ManagementObjectCollection collection = searcher.Get();

      foreach (ManagementBaseObject item in collection)
      {
        using (item)
        {
          string? value = item[propertyName]?.ToString();

          if (!string.IsNullOrWhiteSpace(value))
          {
            return value.Trim();
          }
        }
      }
    }
    catch
    {
      // bu donanımda okunamadı - boş geçilir, devam edilir
    }

    return null;
  }
}
