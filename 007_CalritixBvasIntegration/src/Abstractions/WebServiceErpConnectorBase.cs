/*
 * Base class for ERP connectors reached over HTTP. Subclasses supply ErpType and
 * ExecuteQueryAsync, and can override GetTokenUrl to turn on token auth. They fetch data through
 * GetAsync and turn the JSON reply into a table with ResponseToDataTableAsync. GetAsync asks
 * GetTokenAsync for a bearer token, which is cached in _cachedToken and _tokenExpiry across calls
 * on the same instance, and adds an X-Api-Key header when a key is set.
 */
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
        /// <summary>
        /// Created per instance with a 30 second timeout and used for both token and data requests.
        /// </summary>
        protected readonly HttpClient HttpClient;
        protected readonly string BaseUrl;
        protected readonly string CompanyCode;
        protected readonly string UserName;
        protected readonly string Password;
        protected readonly string ApiKey;
        protected readonly string ApiSecret;
        private string? _cachedToken;
        /// <summary>
        /// MinValue makes the first expiry check fail, so the first call always requests a token.
        /// </summary>
        private DateTime _tokenExpiry = DateTime.MinValue;

        protected WebServiceErpConnectorBase(
            string baseUrl, string companyCode,
            string userName, string password,
            string apiKey = "", string apiSecret = "")
        {
            BaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            CompanyCode = companyCode;
            UserName = userName;
            Password = password;
            ApiKey = apiKey;
            ApiSecret = apiSecret;
            HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        public abstract string ErpType { get; }

        protected virtual async Task<string?> GetTokenAsync(CancellationToken ct = default)
        {
            if (_cachedToken != null && DateTime.UtcNow < _tokenExpiry)
                return _cachedToken;

            var tokenUrl = GetTokenUrl();
            // A null or blank token URL means no auth, and GetAsync then sends no Authorization
            // header.
            if (string.IsNullOrWhiteSpace(tokenUrl)) return null;

            // OAuth2 token request: the password grant when a user name is set, client credentials
            // otherwise; the API key and secret go as client id and secret. A relative token URL is
            // taken under BaseUrl.
            var form = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(UserName))
            {
                form["grant_type"] = "password";
                form["username"] = UserName;
                form["password"] = Password;
            }
            else
            {
                form["grant_type"] = "client_credentials";
            }

            if (!string.IsNullOrWhiteSpace(ApiKey)) form["client_id"] = ApiKey;
            if (!string.IsNullOrWhiteSpace(ApiSecret)) form["client_secret"] = ApiSecret;

            var url = Uri.IsWellFormedUriString(tokenUrl, UriKind.Absolute) ? tokenUrl : $"{BaseUrl}/{tokenUrl.TrimStart('/')}";
            using var response = await HttpClient.PostAsync(url, new FormUrlEncodedContent(form), ct);
            // A non-success status throws here, before the cache is touched, so the old token
            // values stay.
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // GetProperty throws if the reply has no access_token field.
            var token = json.RootElement.GetProperty("access_token").GetString();
            // The token is renewed 30 seconds before it expires; without expires_in it is kept an hour.
            var lifetime = json.RootElement.TryGetProperty("expires_in", out var expiresIn) && expiresIn.TryGetInt32(out var seconds) ? seconds : 3600;
            _cachedToken = token;
            // Example: expires_in 3600 gives expiry 3570 s from now. expires_in 20 gives
            // Math.Max(0, -10) = 0, so the token counts as expired at once and the next call
            // fetches again.
            _tokenExpiry = DateTime.UtcNow.AddSeconds(Math.Max(0, lifetime - 30));
            return token;
        }

        /// <summary>
        /// The default of null leaves token auth off. A subclass overrides this to return an
        /// absolute or BaseUrl-relative path.
        /// </summary>
        protected virtual string? GetTokenUrl() => null;

        public virtual async Task<bool> TestConnectionAsync(CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(BaseUrl)) return false;
            // With no token URL, success only means BaseUrl is set and no request is made. Any
            // exception from the token request yields false.
            try { if (string.IsNullOrWhiteSpace(GetTokenUrl())) return true; await GetTokenAsync(ct); return true; }
            catch { return false; }
        }

        protected async Task<HttpResponseMessage> GetAsync(string relativeUrl, CancellationToken ct = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/{relativeUrl}");

            var token = await GetTokenAsync(ct);
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            if (!string.IsNullOrWhiteSpace(ApiKey))
                request.Headers.Add("X-Api-Key", ApiKey);

            // The caller owns the returned response and should dispose it.
            var response = await HttpClient.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            return response;
        }

        public abstract Task<DataTable> ExecuteQueryAsync(string queryId, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default);

        protected static async Task<DataTable> ResponseToDataTableAsync(HttpResponseMessage response, CancellationToken ct = default)
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            var dt = new DataTable();

            // The body must be a JSON array of objects, or deserializing throws.
            var rows = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (rows == null || rows.Count == 0) return dt;

            // Columns come only from the first row's keys, and all are typed string. A later row
            // with an extra key throws when it is assigned, and a missing key leaves DBNull.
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
