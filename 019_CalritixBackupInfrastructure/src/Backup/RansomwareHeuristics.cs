using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Infrastructure.Backup;

/// <summary>
/// The rules of <see cref="RansomwareProtectionOptions"/>: blacklisted extensions, a change rate
/// above the threshold, and too many files whose content looks random (encrypted).
/// </summary>
public static class RansomwareHeuristics
{
    /// <summary>Rates are only judged from this many files up, so a handful of edits is never an anomaly.</summary>
    public const int MinimumSampleSize = 10;

    /// <summary>Bits per byte above which content counts as random.</summary>
    public const double HighEntropyThreshold = 7.5;

    private const int EntropySampleBytes = 64 * 1024;
    private const int MaximumEntropySamples = 200;

    /// <summary>Formats that are compressed by design and would always look random.</summary>
    private static readonly HashSet<string> CompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".gz", ".tgz", ".7z", ".rar", ".bz2", ".xz", ".jpg", ".jpeg", ".png", ".gif", ".webp", ".mp3", ".mp4", ".mkv", ".avi", ".mov",
        ".pdf", ".docx", ".xlsx", ".pptx", ".cbenc",
    };

    public static IEnumerable<string> CheckExtensions(RansomwareProtectionOptions options, IEnumerable<string> fileNames)
    {
        if (!options.ExtensionBlacklistEnabled || options.BlacklistedExtensions.Count == 0)
        {
            yield break;
        }

        var blacklist = options.BlacklistedExtensions.Select(item => item.StartsWith('.') ? item : "." + item).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hits = fileNames.Where(name => blacklist.Contains(Path.GetExtension(name))).ToList();
        if (hits.Count > 0)
        {
            yield return $"Şüpheli uzantılı {hits.Count} dosya bulundu (ör. {Path.GetFileName(hits[0])}).";
        }
    }

    public static IEnumerable<string> CheckChangeRate(RansomwareProtectionOptions options, int previousFileCount, int changedOrDeletedCount)
    {
        if (!options.ChangeRateAnomalyEnabled || previousFileCount < MinimumSampleSize)
        {
            yield break;
        }

        var percent = changedOrDeletedCount * 100.0 / previousFileCount;
        if (percent >= options.ChangeRateAnomalyThresholdPercent)
        {
            yield return $"Dosyaların %{percent:0} kadarı bir önceki yedekten bu yana değişmiş ya da silinmiş (eşik %{options.ChangeRateAnomalyThresholdPercent}).";
        }
    }

    public static IEnumerable<string> CheckEntropy(RansomwareProtectionOptions options, IEnumerable<(string Name, Func<Stream> Open)> files)
    {
        if (!options.EntropyAnomalyEnabled)
        {
            yield break;
        }

        var sampled = 0;
        var random = 0;
        foreach (var (name, open) in files.Where(file => !CompressedExtensions.Contains(Path.GetExtension(file.Name))).Take(MaximumEntropySamples))
        {
            double entropy;
            try
            {
                using var stream = open();
                entropy = MeasureEntropy(stream);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                continue;
            }

            sampled++;
            if (entropy >= HighEntropyThreshold)
            {
                random++;
            }
        }

        if (sampled >= MinimumSampleSize && random * 100.0 / sampled >= options.EntropySuspiciousFileRatioPercent)
        {
            yield return $"İncelenen {sampled} dosyanın {random} tanesi şifrelenmiş gibi görünüyor (yüksek entropi).";
        }
    }

    /// <summary>Shannon entropy of the first 64 KB in bits per byte (0..8); files under 1 KB count as 0.</summary>
    public static double MeasureEntropy(Stream stream)
    {
        var buffer = new byte[EntropySampleBytes];
        var length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        if (length < 1024)
        {
            return 0;
        }

        Span<int> counts = stackalloc int[256];
        foreach (var value in buffer.AsSpan(0, length))
        {
            counts[value]++;
        }

        double entropy = 0;
        foreach (var count in counts)
        {
            if (count > 0)
            {
                var p = (double)count / length;
                entropy -= p * Math.Log2(p);
            }
        }

        return entropy;
    }
}
