/*
 * Stores backup objects in a OneDrive or OneDrive for Business drive through Microsoft Graph,
 * addressing each item by its path under the drive root or under a chosen folder id. The base
 * class provides sign-in, token handling, sending, chunked uploads and saving downloads. This
 * class supplies the identity endpoints, scopes and chunk sizes, and builds the Graph URLs. Small
 * files go up in one PUT, larger ones through an upload session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>
/// OneDrive (personal accounts) and OneDrive for Business (the target's tenant, with the client
/// secret) over Microsoft Graph: files addressed by path under the chosen folder (or root),
/// larger ones sent through an upload session.
/// </summary>
public sealed class OneDriveStorageProvider : CloudDriveStorageProviderBase
{
    private const string Graph = "https://graph.microsoft.com/v1.0";
    /// <summary>
    /// A file of exactly 4 MiB still goes in one request; one byte more opens an upload session.
    /// </summary>
    private const long SimpleUploadLimit = 4 * 1024 * 1024;

    public override IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; } = [StorageProviderKind.OneDrive, StorageProviderKind.OneDriveBusiness];

    /// <summary>
    /// offline_access asks for a refresh token, so later runs can get new access tokens without a
    /// fresh sign-in.
    /// </summary>
    protected override string Scopes => "offline_access Files.ReadWrite User.Read";

    protected override string RedirectHost => "localhost";

    /// <summary>
    /// 320 KiB is 327,680 bytes, and the 60 MiB maximum below equals 192 of these units.
    /// </summary>
    protected override int ChunkUnitBytes => 320 * 1024;

    protected override long MaxChunkBytes => 60L * 1024 * 1024;

    /// <summary>
    /// The tenant segment decides who may sign in: "consumers" for personal accounts, and a tenant
    /// id or "organizations" for work accounts.
    /// </summary>
    protected override string AuthorizeEndpoint(StorageTargetOptions target) => $"https://login.microsoftonline.com/{Tenant(target)}/oauth2/v2.0/authorize";

    protected override string TokenEndpoint(StorageTargetOptions target) => $"https://login.microsoftonline.com/{Tenant(target)}/oauth2/v2.0/token";

    public override async Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default)
    {
        // A GET on the root folder item checks sign-in, token and folder id together; the response
        // itself is only disposed.
        using var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Get, Root(target)), cancellationToken).ConfigureAwait(false);
    }

    public override async Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default)
    {
        var item = Item(target, objectKey);
        if (new FileInfo(sourceFilePath).Length <= SimpleUploadLimit)
        {
            // File.ReadAllBytes holds the whole file in memory, which the 4 MiB limit keeps small.
            using var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Put, item + ":/content") { Content = new ByteArrayContent(File.ReadAllBytes(sourceFilePath)) }, cancellationToken).ConfigureAwait(false);
            return;
        }

        string uploadUrl;
        // conflictBehavior "replace" lets the session overwrite an item already stored at that
        // path.
        using (var session = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Post, item + ":/createUploadSession")
               {
                   Content = JsonContent.Create(new JsonObject { ["item"] = new JsonObject { ["@microsoft.graph.conflictBehavior"] = "replace" } }),
               }, cancellationToken).ConfigureAwait(false))
        {
            var json = JsonNode.Parse(await session.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A session response without uploadUrl ends the upload with InvalidOperationException.
            uploadUrl = json?["uploadUrl"]?.GetValue<string>() ?? throw new InvalidOperationException("OneDrive yükleme oturumu açılamadı.");
        }

        // The session URL carries its own authorisation.
        await UploadInChunksAsync(target, new Uri(uploadUrl), sourceFilePath, sendAuthorization: false, cancellationToken).ConfigureAwait(false);
    }

    public override async Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Get, Item(target, objectKey) + ":/content"), cancellationToken).ConfigureAwait(false);
        await SaveToFileAsync(response, destinationFilePath, cancellationToken).ConfigureAwait(false);
    }

    public override async Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
    {
        // The trailing ":" closes the path address, and allowNotFound lets an item that is already
        // gone count as deleted.
        using var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Delete, Item(target, objectKey) + ":"), cancellationToken, allowNotFound: true).ConfigureAwait(false);
    }

    public override async Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(target, () => new HttpRequestMessage(HttpMethod.Get, Item(target, objectKey) + ":"), cancellationToken, allowNotFound: true).ConfigureAwait(false);
        // Any returned status other than 404 is taken to mean the item is present.
        return response.StatusCode != HttpStatusCode.NotFound;
    }

    protected override async Task<string?> GetAccountLabelAsync(string accessToken, CancellationToken cancellationToken)
    {
        // The given access token is used directly, and a non-success response yields null rather
        // than an exception.
        using var request = new HttpRequestMessage(HttpMethod.Get, Graph + "/me");
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var me = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // userPrincipalName is preferred, then mail, then displayName; a missing or null field
        // falls through to the next one.
        return (me?["userPrincipalName"] ?? me?["mail"] ?? me?["displayName"])?.GetValue<string>();
    }

    /// <summary>
    /// Business targets use the configured tenant id, trimmed, or "organizations" when it is blank;
    /// personal targets use "consumers".
    /// </summary>
    private static string Tenant(StorageTargetOptions target) => target.Provider == StorageProviderKind.OneDriveBusiness
        ? string.IsNullOrWhiteSpace(target.CloudDrive.TenantId) ? "organizations" : target.CloudDrive.TenantId.Trim()
        : "consumers";

    /// <summary>
    /// With no folder id, the drive root is used; otherwise the folder id is trimmed and escaped
    /// into the items URL.
    /// </summary>
    private static string Root(StorageTargetOptions target) => string.IsNullOrWhiteSpace(target.CloudDrive.RootFolderId)
        ? Graph + "/me/drive/root"
        : $"{Graph}/me/drive/items/{Uri.EscapeDataString(target.CloudDrive.RootFolderId.Trim())}";

    /// <summary>Path addressing below the root: .../root:/folder/key (the caller adds ":" or ":/content").</summary>
    private static string Item(StorageTargetOptions target, string objectKey)
        => Root(target) + ":/" + string.Join('/', PathSegments(target, objectKey).Select(Uri.EscapeDataString));
}
