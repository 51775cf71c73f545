using Calritix.Backup.Service;

// RunAsync returns once the host has stopped.
await BackupServiceHost.CreateBuilder(args).Build().RunAsync().ConfigureAwait(false);
