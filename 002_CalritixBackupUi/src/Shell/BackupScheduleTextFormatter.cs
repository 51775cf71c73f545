using Calritix.Backup.Shared.Scheduling;

namespace Calritix.Backup.Ui.Shell;

/// <summary>Reads the cron shapes the job editor writes (Quartz 6-field, legacy 5-field) back as Turkish text.</summary>
public static class BackupScheduleTextFormatter
{
    /// <summary>
    /// Both names and numbers are accepted, with 0 as Sunday. Unmapped tokens such as 7 or ranges
    /// are shown as written.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["MON"] = "Pazartesi", ["TUE"] = "Salı", ["WED"] = "Çarşamba", ["THU"] = "Perşembe",
        ["FRI"] = "Cuma", ["SAT"] = "Cumartesi", ["SUN"] = "Pazar",
        ["1"] = "Pazartesi", ["2"] = "Salı", ["3"] = "Çarşamba", ["4"] = "Perşembe",
        ["5"] = "Cuma", ["6"] = "Cumartesi", ["0"] = "Pazar"
    };

    public static string Format(BackupScheduleKind kind, string? cronExpression)
    {
        if (kind == BackupScheduleKind.Manual || string.IsNullOrWhiteSpace(cronExpression))
        {
            return "Elle";
        }

        var tokens = cronExpression.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string minute, hour, dayOfMonth, dayOfWeek;
        // The 6-field form is read only when seconds are "0" and month is "*", and the 5-field
        // form only when month is "*". For example "0 30 2 ? * MON,FRI" gives "Haftalık
        // (Pazartesi, Cuma) 02:30".
        if (tokens.Length == 6 && tokens[0] == "0" && tokens[4] == "*")
        {
            (minute, hour, dayOfMonth, dayOfWeek) = (tokens[1], tokens[2], tokens[3], tokens[5]);
        }
        else if (tokens.Length == 5 && tokens[3] == "*")
        {
            (minute, hour, dayOfMonth, dayOfWeek) = (tokens[0], tokens[1], tokens[2], tokens[4]);
        }
        else
        {
            return $"Özel: {cronExpression}";
        }

        // Minute and hour must be single numbers. Lists, ranges and steps fall back to the raw
        // expression.
        if (!int.TryParse(minute, out var m) || !int.TryParse(hour, out var h) || m is < 0 or > 59 || h is < 0 or > 23)
        {
            return $"Özel: {cronExpression}";
        }

        var time = $"{h:00}:{m:00}";
        var anyDayOfMonth = dayOfMonth is "?" or "*";
        var anyDayOfWeek = dayOfWeek is "?" or "*";
        if (anyDayOfMonth && anyDayOfWeek)
        {
            return $"Her gün {time}";
        }

        if (anyDayOfMonth)
        {
            var days = dayOfWeek.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(day => DayNames.TryGetValue(day, out var name) ? name : day);
            return $"Haftalık ({string.Join(", ", days)}) {time}";
        }

        // When both day fields are set, or the day of month is not a plain 1-31, the raw
        // expression is shown.
        if (anyDayOfWeek && int.TryParse(dayOfMonth, out var day) && day is >= 1 and <= 31)
        {
            return $"Her ayın {day}. günü {time}";
        }

        return $"Özel: {cronExpression}";
    }
}
