/*
 * Holds one post as read from a Page feed. The attributes map Graph's snake_case field names. Any
 * field that the request did not ask for, or that Graph left out, stays null, and Id stays empty.
 */
using System.Text.Json.Serialization;

namespace Provider.Facebook.Models;

public sealed class FacebookPostDto
{
    public string Id { get; init; } = string.Empty;

    public string? Message { get; init; }

    /// <summary>
    /// Graph's own text, such as 2026-12-10T21:51:00+0000.
    /// </summary>
    [JsonPropertyName("created_time")]
    public string? CreatedTime { get; init; }

    [JsonPropertyName("full_picture")]
    public string? FullPicture { get; init; }

    [JsonPropertyName("permalink_url")]
    public string? PermalinkUrl { get; init; }
}
