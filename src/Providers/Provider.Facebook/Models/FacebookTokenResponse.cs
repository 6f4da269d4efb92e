/*
 * Holds the token that the token exchange returns under access_token; no other field of the answer
 * is kept.
 */
using System.Text.Json.Serialization;

namespace Provider.Facebook.Models;

internal sealed class FacebookTokenResponse
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }
}
