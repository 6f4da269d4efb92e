/*
 * Holds one Page the user manages and its Page access token; the attribute maps Graph's
 * access_token field.
 */
using System.Text.Json.Serialization;

namespace Provider.Facebook.Models;

public sealed class ManagedPageDto
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = string.Empty;
}
