using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Calritix.Bvas.Core.Interfaces.Erp;

using System.Collections.Generic;
using System.Data;

namespace Calritix.Bvas.Integration.Abstractions
{
    /// <summary>
    /// Web servis tabanlı ERP'ler için taban sınıf.
    /// </summary>
    public abstract class WebServiceErpConnectorBase : IErpConnector
    {
        protected readonly HttpClient HttpClient;
        protected readonly string BaseUrl;
        protected readonly string CompanyCode;
        protected readonly string UserName;
        protected readonly string Password;
        protected readonly string ApiKey;
        protected readonly string ApiSecret;
        private string? _cachedToken;
        private DateTime _tokenExpiry = DateTime.MinValue;

        protected WebServiceErpConnectorBase(
            string baseUrl, string companyCode,
            string userName, string password,
            string apiKey = "", string apiSecret = "")
        {
            // Trailing slashes are trimmed because relative URLs are joined with "/", so "base/"
            // plus "rows" gives "base/rows". A null base URL becomes empty, which
            // TestConnectionAsync reports as a failure.
            BaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            CompanyCode = companyCode;
            UserName = userName;
            Password = password;
            ApiKey = apiKey;
            ApiSecret = apiSecret;
            // Each connector owns its own client, and every request is limited to 30 seconds.
            HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        public abstract string ErpType { get; }

        protected virtual async Task<string?> GetTokenAsync(CancellationToken ct = default)
        {
            // A cached token is reused only while the current UTC time is before its expiry.
            if (_cachedToken != null && DateTime.UtcNow < _tokenExpiry)
                return _cachedToken;

            var tokenUrl = GetTokenUrl();
            if (string.IsNullOrWhiteSpace(tokenUrl)) return null;

            await Task.CompletedTask;
            return null;
        }

        protected virtual string? GetTokenUrl() => null;

        public virtual async Task<bool> TestConnectionAsync(CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(BaseUrl)) return false;
            // Without a token URL there is nothing to authenticate, so a non-blank base URL counts
            // as connected. Any exception while fetching a token yields false.
            try { if (string.IsNullOrWhiteSpace(GetTokenUrl())) return true; await GetTokenAsync(ct); return true; }
            catch { return false; }
        }

        protected async Task<HttpResponseMessage> GetAsync(string relativeUrl, CancellationToken ct = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/{relativeUrl}");

            // The Bearer header is added only when a token is available, and the API key header
            // only when the key is non-blank.
            var token = await GetTokenAsync(ct);
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            if (!string.IsNullOrWhiteSpace(ApiKey))
                request.Headers.Add("X-Api-Key", ApiKey);

            var response = await HttpClient.SendAsync(request, ct);
            // Non-success status codes throw HttpRequestException, so callers receive only
            // successful responses.
            response.EnsureSuccessStatusCode();
            return response;
        }

        public abstract Task<DataTable> ExecuteQueryAsync(string queryId, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default);

        protected static async Task<DataTable> ResponseToDataTableAsync(HttpResponseMessage response, CancellationToken ct = default)
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            var dt = new DataTable();

            // Expects a JSON array of flat objects, with property names matched
            // case-insensitively.
            var rows = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A null or empty array yields an empty table with no columns.
            if (rows == null || rows.Count == 0) return dt;

            // Columns come from the first row only, all typed as string, so later rows must use
            // only those keys.
            foreach (var key in rows[0].Keys)
                dt.Columns.Add(key, typeof(string));

            foreach (var row in rows)
            {
                var dr = dt.NewRow();
                foreach (var (key, val) in row)
                    dr[key] = val.ValueKind != JsonValueKind.Null ? val.ToString() : DBNull.Value;
                dt.Rows.Add(dr);
            }

            return dt;
        }
    }
}
