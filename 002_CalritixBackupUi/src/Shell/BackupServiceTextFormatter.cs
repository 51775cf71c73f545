using Calritix.Backup.Application.ServiceControl;

namespace Calritix.Backup.Ui.Shell;

/// <summary>Turkish texts for the backup service state on the dashboard and in the tray.</summary>
public static class BackupServiceTextFormatter
{
    public static string FormatState(BackupServiceState state) => state switch
    {
        BackupServiceState.Starting => "Başlatılıyor",
        BackupServiceState.Idle => "Beklemede",
        BackupServiceState.Ready => "Hazır",
        BackupServiceState.Running => "Yedekleme çalışıyor",
        BackupServiceState.Stopping => "Durduruluyor",
        BackupServiceState.Stopped => "Durduruldu",
        BackupServiceState.Error => "Hata",
        BackupServiceState.Crashed => "Yanıt vermiyor",
        _ => "Bilinmiyor"
    };

    /// <summary>The current run's job and phase while a run is in progress, otherwise the service message.</summary>
    public static string FormatStatusLine(BackupServiceStatus status)
    {
        // A run in progress takes precedence over the service message whatever the state.
        if (status.CurrentRun is { } run)
        {
            var name = string.IsNullOrWhiteSpace(run.JobName) ? "Yedekleme" : run.JobName;
            // Without a run message, the start time is shown in local time using the current
            // culture's short date and time pattern.
            return string.IsNullOrWhiteSpace(run.Message)
                ? $"{name}: {run.StartedAt.LocalDateTime:g} tarihinde başladı"
                : $"{name}: {run.Message}";
        }

        return string.IsNullOrWhiteSpace(status.Message) ? FormatState(status.State) : status.Message;
    }

    public static string FormatTrayStatus(BackupServiceStatus status)
    {
        // The job name is shown only when the state is Running. A current run under any other
        // state shows only the state.
        if (status.State == BackupServiceState.Running && status.CurrentRun is { } run)
        {
            return $"Durum: Çalışıyor: {(string.IsNullOrWhiteSpace(run.JobName) ? "Yedekleme" : run.JobName)}";
        }

        return $"Durum: {FormatState(status.State)}";
    }
}
