/*
 * Runs external engine tools and handles the files around them. RunAsync starts a tool with an
 * argument list and extra environment variables, and reads stdout (into a string or a file) and
 * stderr at the same time. It enforces a timeout and turns an exit code outside the success range
 * into an exception carrying the tool's own text. The helper methods create owner-only secret
 * files, delete files without failing on IO errors, build dump file names, move server-written
 * files into the run's directory and build the DatabaseBackupResult. Providers usually write a
 * secret file, run the tool inside a try, delete the file in finally, then call Result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>
/// Runs an engine's own command-line tool (pg_dump, mysqldump, gbak, ...). Passwords go in the
/// environment or in option files written by <see cref="WriteSecretFile"/>, never in the arguments.
/// </summary>
internal static class DatabaseToolProcess
{
    public static async Task<string> RunAsync(
        string tool,
        IEnumerable<string> arguments,
        IReadOnlyDictionary<string, string?>? environment,
        int timeoutSeconds,
        CancellationToken cancellationToken,
        string? standardOutputPath = null,
        int highestSuccessExitCode = 0)
    {
        // UseShellExecute must be false for redirection and for ArgumentList and Environment to
        // apply. Each argument is passed to the tool as is, with no shell quoting.
        var startInfo = new ProcessStartInfo(tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        foreach (var (name, value) in environment ?? new Dictionary<string, string?>())
        {
            startInfo.Environment[name] = value;
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException($"'{tool}' çalıştırılamadı; aracın kurulu ve PATH üzerinde olması gerekir. ({exception.Message})", exception);
        }

        // Closing stdin at once means a tool that reads input gets end of input instead of waiting
        // until the timeout.
        process.StandardInput.Close();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A timeout of zero or less means one hour. The linked source also cancels when the
        // caller's token does.
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds <= 0 ? 3600 : timeoutSeconds));
        var output = new StringBuilder();
        Task outputTask;
        if (standardOutputPath is null)
        {
            // Stdout is read on its own task while stderr is read in parallel, so neither pipe can
            // fill up and stall the tool.
            outputTask = Task.Run(async () => output.Append(await process.StandardOutput.ReadToEndAsync(timeout.Token).ConfigureAwait(false)), CancellationToken.None);
        }
        else
        {
            // With an output path, stdout bytes are copied into the file unchanged, and the
            // returned string stays empty.
            outputTask = Task.Run(async () =>
            {
                await using var file = File.Create(standardOutputPath);
                await process.StandardOutput.BaseStream.CopyToAsync(file, timeout.Token).ConfigureAwait(false);
            }, CancellationToken.None);
        }

        var errorTask = process.StandardError.ReadToEndAsync(timeout.Token);
        try
        {
            // Exit is awaited before the stdout task, so the buffer or file is complete before the
            // exit code is checked.
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            await outputTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole process tree is killed. InvalidOperationException here means the
                // process has already exited, so it is ignored.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }

            // If the caller cancelled, OperationCanceledException is rethrown; if only the timeout
            // fired, a TimeoutException is thrown instead.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"'{tool}' {timeoutSeconds} saniye içinde bitmedi.");
        }

        var error = await errorTask.ConfigureAwait(false);
        // Exit codes from 0 up to highestSuccessExitCode count as success: with 2, exit code 1
        // passes and 3 throws. Negative codes always fail.
        if (process.ExitCode < 0 || process.ExitCode > highestSuccessExitCode)
        {
            // The error message uses stderr, and falls back to stdout when stderr is blank.
            var detail = string.IsNullOrWhiteSpace(error) ? output.ToString() : error;
            throw new InvalidOperationException($"'{tool}' başarısız oldu (çıkış kodu {process.ExitCode}): {detail.Trim()}");
        }

        return output.ToString();
    }

    /// <summary>Writes a file only the current user may read; the caller deletes it.</summary>
    public static string WriteSecretFile(string directory, string extension, string content)
    {
        // A random GUID name with FileMode.CreateNew fails rather than overwrite an existing file.
        // On Unix the file is created with owner read and write only.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $".chrono-{Guid.NewGuid():N}{extension}");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        // UTF-8 without a byte order mark, so the file starts directly with its content.
        using (var writer = new StreamWriter(path, new UTF8Encoding(false), options))
        {
            writer.Write(content);
        }

        return path;
    }

    public static void DeleteQuietly(string? path)
    {
        try
        {
            // A null or missing path does nothing. IOException is swallowed so cleanup in a
            // finally block cannot hide the tool's own error; other exceptions still propagate.
            if (path is not null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>File name for a dump: the database name made safe, then a UTC time stamp.</summary>
    public static string BuildFileName(string databaseName, string extension)
    {
        // Every character other than a letter, digit, '-', '_' or '.' becomes '_'. For example,
        // "my db/x" with ".sql" gives my_db_x_<yyyyMMdd_HHmmss>.sql.
        var safe = new string(databaseName.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' or '.' ? character : '_').ToArray());
        return $"{safe}_{DateTime.UtcNow:yyyyMMdd_HHmmss}{extension}";
    }

    /// <summary>
    /// The size is read from the file on disk, so the file must exist when this is called; the
    /// timestamp is the time of the call.
    /// </summary>
    public static Application.Databases.Operations.DatabaseBackupResult Result(string filePath, Shared.Databases.DatabaseSourceOptions source, string databaseName)
        => new(filePath, new FileInfo(filePath).Length, DateTimeOffset.UtcNow, source.Name, databaseName);

    /// <summary>Moves a file the server wrote into the run's working directory (copy and delete across devices).</summary>
    public static string MoveInto(string serverFilePath, string workingDirectory)
    {
        if (!File.Exists(serverFilePath))
        {
            throw new FileNotFoundException("Sunucunun yazdığı yedek dosyası servis tarafından okunamıyor; paylaşılan yedek klasörünü kontrol edin.", serverFilePath);
        }

        Directory.CreateDirectory(workingDirectory);
        var destination = Path.Combine(workingDirectory, Path.GetFileName(serverFilePath));
        // If source and destination resolve to the same path, the move is skipped. Otherwise any
        // file with the same name in the working directory is overwritten.
        if (!string.Equals(Path.GetFullPath(serverFilePath), Path.GetFullPath(destination), StringComparison.Ordinal))
        {
            File.Move(serverFilePath, destination, overwrite: true);
        }

        return destination;
    }
}
