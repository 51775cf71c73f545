namespace Calritix.Backup.Service;

/// <summary>
/// IPC server listener that accepts one client connection at a time as a byte stream.
/// </summary>
internal interface IBackupServiceIpcListener : IAsyncDisposable
{
    /// <summary>
    /// Blocks until one client connects (or <c>cancellationToken</c> fires), returning the
    /// connection stream the caller is then responsible for framing and disposing.
    /// </summary>
    Task<Stream> AcceptAsync(CancellationToken cancellationToken);
}
