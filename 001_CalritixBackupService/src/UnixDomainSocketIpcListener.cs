/*
 * Serves the backup service's IPC on Unix-like systems through a stream socket bound to a file
 * path. The constructor prepares the directory, replaces any existing file at the path, binds,
 * listens and then narrows the file's permissions. AcceptAsync hands each client to the caller as
 * a stream, and DisposeAsync closes the listener and removes the socket file.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Calritix.Backup.Service;

/// <summary>
/// Linux/macOS Unix Domain Socket tabanlı IPC listener.
/// Socket dosyası: calritix-backup grubu erişimi, 0660 izinli.
/// </summary>
[UnsupportedOSPlatform("windows")]
internal sealed class UnixDomainSocketIpcListener : IBackupServiceIpcListener
{
    private readonly Socket listenSocket;
    private readonly string socketPath;

    public UnixDomainSocketIpcListener(string socketPath)
    {
        this.socketPath = socketPath;

        var directory = Path.GetDirectoryName(socketPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Binding to a path that already has a file fails, so an existing file there is deleted
        // first.
        if (File.Exists(socketPath))
        {
            File.Delete(socketPath);
        }

        this.listenSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        this.listenSocket.Bind(new UnixDomainSocketEndPoint(socketPath));
        this.listenSocket.Listen(backlog: 16);

        // Permissions can only be set after Bind, because binding is what creates the socket file.
        RestrictSocketAccess(socketPath);
    }

    private static void RestrictSocketAccess(string socketPath)
    {
        File.SetUnixFileMode(
            socketPath,
            UnixFileMode.UserRead | UnixFileMode.UserWrite |
            UnixFileMode.GroupRead | UnixFileMode.GroupWrite);

        try
        {
            var psi = new ProcessStartInfo("chgrp")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("calritix-backup");
            psi.ArgumentList.Add(socketPath);
            using var proc = Process.Start(psi);
            // Waits at most 2000 ms, and the exit code is not checked.
            proc?.WaitForExit(2000);
        }
        catch
        {
            // calritix-backup grubu atanamazsa devam et
        }
    }

    public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
    {
        var client = await this.listenSocket.AcceptAsync(cancellationToken).ConfigureAwait(false);
        // With ownsSocket true, disposing the returned stream also closes the client socket, so
        // the caller owns the connection.
        return new NetworkStream(client, ownsSocket: true);
    }

    public ValueTask DisposeAsync()
    {
        this.listenSocket.Dispose();
        if (File.Exists(this.socketPath))
        {
            File.Delete(this.socketPath);
        }

        return ValueTask.CompletedTask;
    }
}
