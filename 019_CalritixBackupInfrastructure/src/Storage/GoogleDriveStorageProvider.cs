using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>
/// Google Drive over its v3 REST API: the target folder and the key's folders are found (or
/// made) by name under the chosen root folder, and files go up through a resumable upload.
/// </summary>
public sealed class GoogleDriveStorageProvider : CloudDriveStorageProviderBase
{
    private const string Api = "https://www.googleapis.com/drive/v3/files";
    private const string FolderMime = "application/vnd.google-apps.folder";

    public override IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; } = [StorageProviderKind.GoogleDrive];

    protected override string Scopes => "openid email https://www.googleapis.com/auth/drive.file";

    protected override string RedirectHost => "127.0.0.1";

    protected override string ExtraAuthorizeQuery => "&access_type=offline&prompt=consent";

    protected override int ChunkUnitBytes => 256 * 1024;

    protected override string AuthorizeEndpoint(StorageTargetOptions target) => "https://accounts.google.com/o/oauth2/v2/auth";

    protected override string TokenEndpoint(StorageTargetOptions target) => "https://oauth2.googleapis.com/token";

    public override async Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default)
        => await ResolveFolderAsync(target, PathSegments(target, string.Empty), create: true, cancellationToken).ConfigureAwait(false);

    public override async Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default)
    {
        var segments = PathSegments(target, objectKey);
        var parent = await ResolveFolderAsync(target, segments.Take(segments.Count - 1), create: true, cancellationToken).ConfigureAwait(false);
        var existing = await FindAsync(target, parent!, segments[^1], null, cancellationToken).ConfigureAwait(false);
        Func<HttpRequestMessage> start = existing is null
            ? () => new HttpRequestMessage(HttpMethod.Post, "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable")
            {
                Content = JsonContent.Create(new JsonObject { ["name"] = segments[^1], ["parents"] = new JsonArray(parent) }),
            }
            : () => new HttpRequestMessage(HttpMethod.Patch, $"https://www.googleapis.com/upload/drive/v3/files/{existing}?uploadType=resumable")
            {
                Content = JsonContent.Create(new JsonObject()),
            };
        Uri session;
        using (var response = await SendAsync(target, start, cancellationToken).ConfigureAwait(false))
        {
            session = response.Headers.Location ?? throw new InvalidOperationException("Google Drive yükleme oturumu açılamadı.");
        }

        await UploadInChunksAsync(target, session, sourceFilePath, sendAuthorization: true, cancellationToken).ConfigureAwait(false);
    }

    public override async Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default)
    {
        var id = await FindFileAsync(target, objectKey, cancellationToken).ConfigureAwait(false)
                 ?? throw new FileNotFoundException("Yedek dosyası Google Drive'da bulunamadı.", objectKey);
        var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Get, $"{Api}/{id}?alt=media"), cancellationToken).ConfigureAwait(false);
        await SaveToFileAsync(response, destinationFilePath, cancellationToken).ConfigureAwait(false);
    }

    public override async Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
    {
        if (await FindFileAsync(target, objectKey, cancellationToken).ConfigureAwait(false) is { } id)
        {
            using var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Delete, $"{Api}/{id}"), cancellationToken, allowNotFound: true).ConfigureAwait(false);
        }
    }

    public override async Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
        => await FindFileAsync(target, objectKey, cancellationToken).ConfigureAwait(false) is not null;

    protected override async Task<string?> GetAccountLabelAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://openidconnect.googleapis.com/v1/userinfo");
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))?["email"]?.GetValue<string>()
            : null;
    }

    private async Task<string?> FindFileAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken)
    {
        var segments = PathSegments(target, objectKey);
        var parent = await ResolveFolderAsync(target, segments.Take(segments.Count - 1), create: false, cancellationToken).ConfigureAwait(false);
        return parent is null ? null : await FindAsync(target, parent, segments[^1], null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Walks the folder names from the root folder (or "root"); null when one is missing and <paramref name="create"/> is false.</summary>
    private async Task<string?> ResolveFolderAsync(StorageTargetOptions target, IEnumerable<string> folders, bool create, CancellationToken cancellationToken)
    {
        var parent = string.IsNullOrWhiteSpace(target.CloudDrive.RootFolderId) ? "root" : target.CloudDrive.RootFolderId.Trim();
        foreach (var name in folders)
        {
            var id = await FindAsync(target, parent, name, FolderMime, cancellationToken).ConfigureAwait(false);
            if (id is null)
            {
                if (!create)
                {
                    return null;
                }

                var folderParent = parent;
                using var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Post, Api + "?fields=id")
                {
                    Content = JsonContent.Create(new JsonObject { ["name"] = name, ["mimeType"] = FolderMime, ["parents"] = new JsonArray(folderParent) }),
                }, cancellationToken).ConfigureAwait(false);
                id = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))?["id"]?.GetValue<string>();
            }

            parent = id!;
        }

        return parent;
    }

    private async Task<string?> FindAsync(StorageTargetOptions target, string parent, string name, string? mimeType, CancellationToken cancellationToken)
    {
        var query = $"name = '{Escape(name)}' and '{Escape(parent)}' in parents and trashed = false" + (mimeType is null ? $" and mimeType != '{FolderMime}'" : $" and mimeType = '{mimeType}'");
        using var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Get, $"{Api}?q={Uri.EscapeDataString(query)}&fields=files(id)&pageSize=1&spaces=drive"), cancellationToken).ConfigureAwait(false);
        var files = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))?["files"]?.AsArray();
        return files is { Count: > 0 } ? files[0]?["id"]?.GetValue<string>() : null;
    }

    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");
}
