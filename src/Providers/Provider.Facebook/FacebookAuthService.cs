/*
 * Builds the browser login address for a token-in-redirect OAuth flow with Page permissions,
 * exchanges the short-lived user token from that flow for a long-lived one, lists the Pages that
 * token manages, and checks whether Page read engagement was granted. Each Graph call goes through
 * GetRequiredAsync, which sends a GET relative to the injected HttpClient's base address. It turns
 * a failure status into HttpRequestException carrying Facebook's error text and deserializes
 * success bodies with source-generated type info. The only state is the client.
 * ExchangeAccessTokenAsync must run the exchange before listing Pages, because the listing needs
 * the new token.
 */
using Provider.Facebook.Models;

namespace Provider.Facebook;

public sealed class FacebookAuthService
{
    /// <summary>
    /// The login dialog redirects to this address, and because response_type is token the access
    /// token arrives in the redirect rather than through a code exchange.
    /// </summary>
    private static readonly Uri LoginSuccessUri =
        new("https://www.facebook.com/connect/login_success.html");

    private readonly HttpClient _httpClient;

    public FacebookAuthService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Uri CreateAuthorizationUri(string appId, string state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        // The state value is sent back on the redirect unchanged, so the redirect can be matched
        // to the request that produced it.
        ArgumentException.ThrowIfNullOrWhiteSpace(state);

        var values = new Dictionary<string, string>
        {
            ["client_id"] = appId,
            ["redirect_uri"] = LoginSuccessUri.AbsoluteUri,
            ["scope"] = "pages_show_list,pages_manage_posts,pages_read_engagement",
            ["auth_type"] = "rerequest",
            ["response_type"] = "token",
            ["state"] = state
        };

        // Each key and value is percent-escaped, so the comma-separated scope list is sent with
        // its commas escaped, for example "a,b" becomes "a%2Cb".
        var query = string.Join("&", values.Select(pair =>
            $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
        return new Uri($"https://www.facebook.com/v26.0/dialog/oauth?{query}");
    }

    public async Task<(string LongLivedUserToken, IReadOnlyList<ManagedPageDto> Pages)>
        ExchangeAccessTokenAsync(
            string shortLivedUserToken,
            string appId,
            string appSecret,
            CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shortLivedUserToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        ArgumentException.ThrowIfNullOrWhiteSpace(appSecret);

        // The app secret and short token travel in the query string, each escaped, and the
        // relative path resolves against the client's base address.
        var requestUrl =
            "oauth/access_token?grant_type=fb_exchange_token" +
            $"&client_id={Uri.EscapeDataString(appId)}&client_secret={Uri.EscapeDataString(appSecret)}" +
            $"&fb_exchange_token={Uri.EscapeDataString(shortLivedUserToken)}";

        var longToken = await GetRequiredAsync(
            requestUrl,
            FacebookJsonContext.Default.FacebookTokenResponse,
            cancellationToken).ConfigureAwait(false);

        // A successful status whose token is missing or blank still fails here, so an empty token
        // never reaches the Page listing call.
        if (string.IsNullOrWhiteSpace(longToken.AccessToken))
        {
            throw new InvalidOperationException("Facebook did not return a long-lived access token.");
        }

        var pagesUrl =
            "me/accounts?fields=id,name,access_token" +
            $"&access_token={Uri.EscapeDataString(longToken.AccessToken)}";

        var pages = await GetRequiredAsync(
            pagesUrl,
            FacebookJsonContext.Default.FacebookPageListResponse,
            cancellationToken).ConfigureAwait(false);

        // The Page list is returned as deserialized; the fields requested include each Page's own
        // access token.
        return (longToken.AccessToken, pages.Data);
    }

    public async Task<IReadOnlyList<ManagedPageDto>> GetManagedPagesAsync(
        string longLivedUserToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(longLivedUserToken);

        var requestUrl =
            "me/accounts?fields=id,name,access_token" +
            $"&access_token={Uri.EscapeDataString(longLivedUserToken)}";

        var pages = await GetRequiredAsync(
            requestUrl,
            FacebookJsonContext.Default.FacebookPageListResponse,
            cancellationToken).ConfigureAwait(false);

        return pages.Data;
    }

    /// <summary>
    /// Checks whether the user token contains pages_read_engagement.
    /// </summary>
    public async Task<bool> HasPageReadEngagementPermissionAsync(
        string userAccessToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userAccessToken);

        var requestUrl =
            "me/permissions?access_token=" +
            Uri.EscapeDataString(userAccessToken);

        var response = await GetRequiredAsync(
            requestUrl,
            FacebookJsonContext.Default.FacebookPermissionsResponse,
            cancellationToken).ConfigureAwait(false);

        // True only when some entry matches the permission name and has status granted, both
        // compared case-insensitively; an empty list or a declined entry gives false.
        return response.Data.Any(permission =>
            string.Equals(
                permission.Permission,
                "pages_read_engagement",
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                permission.Status,
                "granted",
                StringComparison.OrdinalIgnoreCase));
    }

    private async Task<T> GetRequiredAsync<T>(
        string relativeUrl,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(relativeUrl, cancellationToken)
            .ConfigureAwait(false);

        // The body is read before the status check so that the failure path can parse Facebook's
        // error object from it.
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var message = TryGetError(body);
            throw new HttpRequestException(
                $"Facebook API returned {(int)response.StatusCode}: {message}",
                null,
                response.StatusCode);
        }

        // A JSON literal null deserializes to null and becomes InvalidOperationException, while
        // malformed JSON throws the serializer's JsonException instead.
        return System.Text.Json.JsonSerializer.Deserialize(body, typeInfo)
               ?? throw new InvalidOperationException("Facebook returned an empty or invalid response.");
    }

    /// <summary>
    /// Only JsonException is caught, so an unreadable or detail-free error body falls back to a
    /// fixed sentence and the original status code is still reported.
    /// </summary>
    private static string TryGetError(byte[] body)
    {
        try
        {
            var error = System.Text.Json.JsonSerializer.Deserialize(
                body,
                FacebookJsonContext.Default.FacebookErrorResponse);

            return string.IsNullOrWhiteSpace(error?.Error?.Message)
                ? "No error details were provided."
                : error.Error.Message;
        }
        catch (System.Text.Json.JsonException)
        {
            return "The response body could not be parsed.";
        }
    }
}
