/*
 * Stores backup objects as files on an SMB share, with each public operation going through
 * RunAsync. RunAsync parses the share path, connects, logs in and tree-connects, then hands the
 * open file store and the folder inside the share to a small lambda, and closes the session
 * afterwards. Join turns object keys into backslash paths under that folder. The lambdas combine
 * the private helpers: Open for a file handle, EnsureDirectory for parent folders, WriteAll for
 * chunked writes, and SetAttributes and Delete for changes. Failed statuses mostly end in Check,
 * and RemoteTransfer retries those IO failures, each retry on a fresh connection.
 */
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;
using SMBLibrary;
using SMBLibrary.Client;
using SmbFileAttributes = SMBLibrary.FileAttributes;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>
/// A Windows/Samba share (\\server\share\folder) through SMBLibrary with the share's user,
/// password and domain. With write protection stored files get the read-only attribute and are
/// not deleted before the target's retention days pass.
/// </summary>
public sealed class NetworkShareStorageProvider : IStorageProvider
{
    public IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; } = [StorageProviderKind.NetworkShareSmb];

    /// <summary>
    /// Proves the target end to end by creating the folder if needed, then writing and deleting a
    /// probe file, which needs connect, login, create, write and delete rights. Passing
    /// int.MaxValue as the chunk size is harmless because WriteAll caps its buffer at MaxChunk.
    /// </summary>
    public Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default)
        => RunAsync(target, (store, folder) =>
        {
            EnsureDirectory(store, folder);
            // The "N" format gives 32 hex digits without hyphens, so concurrent tests get distinct
            // probe names.
            var probe = Join(folder, $".chrono-backup-test-{Guid.NewGuid():N}.tmp");
            WriteAll(store, probe, new MemoryStream("test"u8.ToArray()), int.MaxValue, CancellationToken.None);
            Delete(store, probe);
            return true;
        }, cancellationToken);

    public Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default)
        => RunAsync(target, (store, folder) =>
        {
            var path = Join(folder, objectKey);
            // The parent folder is the path up to its last backslash: folder "bk" with key
            // "a/b.zip" gives path "bk\a\b.zip" and folder "bk\a". With no backslash, LastIndexOf
            // returns -1 and Max makes it 0. The empty string then makes EnsureDirectory do
            // nothing, so the file lands in the share root.
            EnsureDirectory(store, path[..Math.Max(0, path.LastIndexOf('\\'))]);
            using (var input = File.OpenRead(sourceFilePath))
            {
                WriteAll(store, path, input, MaxChunk, cancellationToken);
            }

            // The read-only mark is set only after WriteAll has closed its write handle;
            // DeleteAsync clears it again once retention allows.
            if (target.ImmutabilityMode != StorageImmutabilityMode.None)
            {
                SetAttributes(store, path, SmbFileAttributes.ReadOnly);
            }

            return true;
        }, cancellationToken);

    public Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default)
        => RunAsync(target, (store, folder) =>
        {
            var handle = Open(store, Join(folder, objectKey), AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OPEN);
            try
            {
                // GetFullPath gives even a bare file name a directory, so GetDirectoryName has a
                // folder to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFilePath))!);
                using var output = File.Create(destinationFilePath);
                long offset = 0;
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var status = store.ReadFile(out var data, handle, offset, MaxChunk);
                    // The end of the file shows up either as STATUS_END_OF_FILE or as a successful
                    // read with no data. Both stop the loop before Check, which would otherwise
                    // throw on the end-of-file status.
                    if (status == NTStatus.STATUS_END_OF_FILE || (status == NTStatus.STATUS_SUCCESS && data.Length == 0))
                    {
                        break;
                    }

                    Check(status, "okuma");
                    output.Write(data);
                    // The offset moves by the bytes actually returned, so a short read is simply
                    // followed by a read at the next position.
                    offset += data.Length;
                }
            }
            finally
            {
                // The remote handle is closed even when the local write or a cancellation throws.
                store.CloseFile(handle);
            }

            return true;
        }, cancellationToken);

    public Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
        => RunAsync(target, (store, folder) =>
        {
            var path = Join(folder, objectKey);
            // A missing file counts as already deleted, so repeated deletes succeed.
            if (TryGetBasicInformation(store, path) is not { } information)
            {
                return true;
            }

            // Deletion is refused while the file is younger than the retention days, measured from
            // the server's last write time. Example: a file written 10 days ago with RetentionDays
            // 30 has written + 30 days in the future, so the call throws; at 31 days it passes.
            // Without immutability, without positive retention days or without a reported write
            // time, the delete goes ahead.
            if (target.ImmutabilityMode != StorageImmutabilityMode.None && target.RetentionDays is > 0
                && information.LastWriteTime.Time is { } written && written.ToUniversalTime().AddDays(target.RetentionDays.Value) > DateTime.UtcNow)
            {
                throw new InvalidOperationException($"Yedek dosyası yazma korumalı; {target.RetentionDays} günlük koruma süresi dolmadan silinemez.");
            }

            // The read-only mark set at upload is cleared first, since a read-only file cannot be
            // marked for deletion.
            SetAttributes(store, path, SmbFileAttributes.Normal);
            Delete(store, path);
            return true;
        }, cancellationToken);

    public Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
        => RunAsync(target, (store, folder) => TryGetBasicInformation(store, Join(folder, objectKey)) is not null, cancellationToken);

    /// <summary>
    /// 1 MiB is the size of each SMB read request and the upper bound of the write buffer.
    /// </summary>
    private const int MaxChunk = 1024 * 1024;

    /// <summary>Connects, signs in and opens the share for one operation; the share path's rest is the folder inside it.</summary>
    private static Task<T> RunAsync<T>(StorageTargetOptions target, Func<ISMBFileStore, string, T> operation, CancellationToken cancellationToken)
        => RemoteTransfer.RunAsync(target.Transfer, token => Task.Run(() =>
        {
            // Parsing runs inside the retried lambda; a malformed path throws
            // InvalidOperationException, which IsTransient does not retry.
            var (server, share, folder) = ParseSharePath(target.NetworkShare.SharePath);
            var client = new SMB2Client();
            // Direct TCP transport is SMB over port 445 without NetBIOS. A failed connect becomes
            // an IOException and is retried like other IO faults.
            if (!client.Connect(server, SMBTransportType.DirectTCPTransport))
            {
                throw new IOException($"'{server}' sunucusuna SMB ile bağlanılamadı.");
            }

            try
            {
                var options = target.NetworkShare;
                // A null domain, user name or password is sent as an empty string.
                var status = client.Login(options.Domain ?? string.Empty, options.UserName ?? string.Empty, options.Password ?? string.Empty);
                if (status != NTStatus.STATUS_SUCCESS)
                {
                    throw new UnauthorizedAccessException($"Ağ paylaşımında oturum açılamadı ({status}).");
                }

                var store = client.TreeConnect(share, out status);
                Check(status, $"'{share}' paylaşımına bağlanma");
                try
                {
                    return operation(store, folder);
                }
                finally
                {
                    // Teardown runs in reverse order: the share is disconnected and the session
                    // logged off before the outer finally closes the TCP connection. That outer
                    // finally also runs when login or tree connect throws.
                    store.Disconnect();
                    client.Logoff();
                }
            }
            finally
            {
                client.Disconnect();
            }
        }, token), cancellationToken);

    internal static (string Server, string Share, string Folder) ParseSharePath(string sharePath)
    {
        // Forward slashes count as separators and blank pieces are dropped, so "\\srv\bk\daily/x"
        // and "srv/bk/daily/x" both give server "srv", share "bk" and folder "daily\x".
        var parts = (sharePath ?? string.Empty).Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A null path, an empty path or a server name alone fails here; the folder is empty when
        // only a server and share are given.
        if (parts.Length < 2)
        {
            throw new InvalidOperationException("Ağ paylaşım yolu \\\\sunucu\\paylaşım[\\klasör] biçiminde olmalıdır.");
        }

        return (parts[0], parts[1], string.Join('\\', parts.Skip(2)));
    }

    private static string Join(string folder, string objectKey)
    {
        var segments = objectKey.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Rejecting "." and ".." keeps every key below the configured folder; empty segments from
        // doubled or leading slashes were already dropped.
        if (segments.Any(segment => segment is "." or ".."))
        {
            throw new InvalidOperationException("Geçersiz nesne anahtarı: " + objectKey);
        }

        // An empty folder is filtered out, so folder "" with key "/a//b" gives "a\b", while folder
        // "bk" gives "bk\a\b".
        return string.Join('\\', new[] { folder }.Concat(segments).Where(segment => segment.Length > 0));
    }

    private static void EnsureDirectory(ISMBFileStore store, string directory)
    {
        var current = string.Empty;
        // Each level is opened or created in turn, because a single create request does not make
        // missing parents: "bk\a\b" handles "bk", then "bk\a", then "bk\a\b".
        foreach (var segment in directory.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current.Length == 0 ? segment : current + "\\" + segment;
            // FILE_OPEN_IF opens an existing folder or creates it, so existing levels are not an
            // error. The handle is closed straight away.
            var status = store.CreateFile(out var handle, out _, current, AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE, SmbFileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN_IF, CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
            Check(status, $"'{current}' klasörünü oluşturma");
            store.CloseFile(handle);
        }
    }

    private static void WriteAll(ISMBFileStore store, string path, Stream input, int chunkSize, CancellationToken cancellationToken)
    {
        // FILE_OVERWRITE_IF truncates an existing file or creates a new one, so a re-upload leaves
        // no trailing bytes from older content.
        var handle = Open(store, path, AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OVERWRITE_IF);
        try
        {
            var buffer = new byte[Math.Min(chunkSize, MaxChunk)];
            long offset = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only the bytes just read are sent, so the last short chunk carries no stale
                // buffer data. The offset then moves by the count the server reports as written.
                Check(store.WriteFile(out var written, handle, offset, buffer.AsSpan(0, read).ToArray()), "yazma");
                offset += written;
            }
        }
        finally
        {
            store.CloseFile(handle);
        }
    }

    private static object Open(ISMBFileStore store, string path, AccessMask access, CreateDisposition disposition)
    {
        // While this handle is open, other openers may read the file but not write to it or delete
        // it.
        var status = store.CreateFile(out var handle, out _, path, access, SmbFileAttributes.Normal, ShareAccess.Read,
            disposition, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
        // A missing file and a missing parent folder both become FileNotFoundException carrying
        // the path; other failures go to Check.
        if (status is NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
        {
            throw new FileNotFoundException("Yedek dosyası ağ paylaşımında bulunamadı.", path);
        }

        Check(status, $"'{path}' dosyasını açma");
        return handle;
    }

    private static FileBasicInformation? TryGetBasicInformation(ISMBFileStore store, string path)
    {
        // Opens the file only to read its metadata, for DeleteAsync's write time and ExistsAsync's
        // presence check.
        var status = store.CreateFile(out var handle, out _, path, AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE, SmbFileAttributes.Normal, ShareAccess.Read | ShareAccess.Write,
            CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
        // Not-found returns null instead of throwing; this is how callers recognise a missing
        // file.
        if (status is NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
        {
            return null;
        }

        Check(status, $"'{path}' dosyasını açma");
        try
        {
            Check(store.GetFileInformation(out var information, handle, FileInformationClass.FileBasicInformation), "dosya bilgisi okuma");
            return (FileBasicInformation)information;
        }
        finally
        {
            store.CloseFile(handle);
        }
    }

    private static void SetAttributes(ISMBFileStore store, string path, SmbFileAttributes attributes)
    {
        var handle = Open(store, path, AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OPEN);
        try
        {
            // Only the attribute field is filled in: ReadOnly marks uploads, and Normal clears
            // that mark before deletion.
            Check(store.SetFileInformation(handle, new FileBasicInformation { FileAttributes = attributes }), "öznitelik ayarlama");
        }
        finally
        {
            store.CloseFile(handle);
        }
    }

    private static void Delete(ISMBFileStore store, string path)
    {
        var handle = Open(store, path, AccessMask.DELETE | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OPEN);
        try
        {
            // DeletePending only marks the file; the server removes it when the handle is closed
            // in finally, which is why DELETE access was requested.
            Check(store.SetFileInformation(handle, new FileDispositionInformation { DeletePending = true }), "silme");
        }
        finally
        {
            store.CloseFile(handle);
        }
    }

    private static void Check(NTStatus status, string action)
    {
        // Any status other than success throws IOException naming the action and status.
        // RemoteTransfer counts IOException as transient, so such failures are retried.
        if (status != NTStatus.STATUS_SUCCESS)
        {
            throw new IOException($"Ağ paylaşımında {action} başarısız oldu ({status}).");
        }
    }
}
