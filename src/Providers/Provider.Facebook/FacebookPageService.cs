/*
 * Publishes text, single-photo and multi-photo posts to a Page feed, reads one page of the feed or
 * all of it, and deletes posts, each call authenticated by the Page access token passed in. Every
 * request goes through SendRequiredAsync, which sends relative to the injected HttpClient, turns a
 * failure status into HttpRequestException with Facebook's error text, and either deserializes the
 * body or, for bool, requires a success flag. Text and album posts share AddSchedule and
 * ValidateSchedule, which make a post unpublished with a Unix-seconds publish time. Album posts
 * run in order: each image is uploaded unpalished first, and one feed post then references the
 * collected ids.
 */
using System.Text.Json;
using Provider.Facebook.Models;

namespace Provider.Facebook;

/// <summary>
/// Facebook Page API wrapper for posts, photos, feed reading, and deletion.
/// Uses the Facebook Page access token returned by FacebookAuthService.
/// </summary>
public sealed class FacebookPageService
{
    /// <summary>
    /// The limit counts the first image too, and it is checked before any upload, so 21 images fail
    /// without any request being sent.
    /// </summary>
    public const int MaximumAlbumImageCount = 20;

    private readonly HttpClient httpClient;

    public FacebookPageService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    // -------------------------------------------------------------------------
    // Publishing
    // -------------------------------------------------------------------------

    public async Task<string> PublishTextPostAsync(
        string pageId,
        string pageAccessToken,
        string message,
        DateTimeOffset? scheduledTimeUtc = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // The page id is checked and escaped by EscapePath and the token by Require, so each blank
        // argument raises ArgumentException under its own name.
        var fields = new Dictionary<string, string>
        {
            ["message"] = message,
            ["access_token"] = Require(pageAccessToken, nameof(pageAccessToken)),
            ["published"] = "true"
        };

        // With a time given, AddSchedule overwrites published with false and adds the publish
        // time; with none the post goes live at once.
        AddSchedule(fields, scheduledTimeUtc);

        using var content = new FormUrlEncodedContent(fields);

        var response = await SendRequiredAsync(
            HttpMethod.Post,
            $"{EscapePath(pageId)}/feed",
            content,
            FacebookJsonContext.Default.FacebookObjectResponse,
            ct).ConfigureAwait(false);

        // A success response without an id throws ArgumentException named "post id" rather than
        // returning an empty string.
        return Require(response.Id, "post id");
    }

    public async Task<string> PublishPhotoPostAsync(
        string pageId,
        string pageAccessToken,
        byte[] imageBytes,
        string fileName,
        string caption,
        DateTimeOffset? scheduledTimeUtc = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);

        if (imageBytes.Length == 0)
        {
            throw new ArgumentException(
                "Image data cannot be empty.",
                nameof(imageBytes));
        }

        // GetFileName strips any directory part, for example "photos/a.JPG" becomes "a.JPG"; the
        // lowercased extension then picks the type, so ".JPG" maps to image/jpeg and any other
        // extension, or none, maps to image/png.
        var cleanFileName = Path.GetFileName(Require(fileName, nameof(fileName)));
        var mediaType = Path.GetExtension(cleanFileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".bmp" => "image/bmp",
            _ => "image/png"
        };

        using var content = new MultipartFormDataContent();

        var imageContent = new ByteArrayContent(imageBytes);
        imageContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);

        content.Add(imageContent, "source", cleanFileName);
        // A null caption is sent as an empty field rather than being left out.
        content.Add(new StringContent(caption ?? string.Empty), "caption");
        content.Add(
            new StringContent(Require(pageAccessToken, nameof(pageAccessToken))),
            "access_token");

        content.Add(
            new StringContent(scheduledTimeUtc is null ? "true" : "false"),
            "published");

        // A scheduled photo is validated against the allowed window and carries its publish time
        // as whole Unix seconds, with fractional seconds dropped.
        if (scheduledTimeUtc is not null)
        {
            ValidateSchedule(scheduledTimeUtc.Value);
            content.Add(new StringContent("false"), "published");

            content.Add(
                new StringContent(
                    scheduledTimeUtc.Value
                        .ToUniversalTime()
                        .ToUnixTimeSeconds()
                        .ToString(
                            System.Globalization.CultureInfo.InvariantCulture)),
                "scheduled_publish_time");
        }

        var response = await SendRequiredAsync(
            HttpMethod.Post,
            $"{EscapePath(pageId)}/photos",
            content,
            FacebookJsonContext.Default.FacebookObjectResponse,
            ct).ConfigureAwait(false);

        return Require(response.Id, "photo id");
    }

    /// <summary>
    /// Publishes one feed post containing multiple photos as Facebook's
    /// native photo album layout. The first image acts as the cover/origin.
    /// </summary>
    public async Task<string> PublishPhotoAlbumPostAsync(
        string pageId,
        string pageAccessToken,
        IReadOnlyList<byte[]> imageBytesList,
        string caption,
        DateTimeOffset? scheduledTimeUtc = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageBytesList);

        if (imageBytesList.Count == 0)
        {
            throw new ArgumentException(
                "At least one image is required.",
                nameof(imageBytesList));
        }

        if (imageBytesList.Count > MaximumAlbumImageCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(imageBytesList),
                $"A post can contain at most {MaximumAlbumImageCount} images, including the origin image.");
        }

        // The token is checked once, up front, and reused for every upload and for the final feed
        // post.
        var token = Require(pageAccessToken, nameof(pageAccessToken));
        // Ids are kept in upload order, so index 0 is always the first image in the list.
        var mediaIds = new List<string>(imageBytesList.Count);

        for (var index = 0; index < imageBytesList.Count; index++)
        {
            var imageBytes = imageBytesList[index];

            // A null or empty entry stops the loop with its 1-based position, for example the
            // third entry reports "Image 3"; images before it have already been uploaded by then.
            if (imageBytes is null || imageBytes.Length == 0)
            {
                throw new ArgumentException(
                    $"Image {index + 1} is empty.",
                    nameof(imageBytesList));
            }

            // Each upload gets its own multipart body, disposed at the end of that iteration.
            using var content = new MultipartFormDataContent();
            var imageContent = new ByteArrayContent(imageBytes);
            imageContent.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");

            // Upload names are numbered from 1, for example post-1.png, post-2.png.
            content.Add(imageContent, "source", $"post-{index + 1}.png");
            content.Add(new StringContent(token), "access_token");

            // Upload as an unpublished photo so its id can be attached
            // to the feed post through the attached_media array.
            content.Add(new StringContent("false"), "published");

            var response = await SendRequiredAsync(
                HttpMethod.Post,
                $"{EscapePath(pageId)}/photos",
                content,
                FacebookJsonContext.Default.FacebookObjectResponse,
                ct).ConfigureAwait(false);

            // Each uploaded photo must return an id, since the feed post can only attach photos by
            // id.
            mediaIds.Add(Require(response.Id, "uploaded photo id"));
        }

        var fields = new Dictionary<string, string>
        {
            ["message"] = caption ?? string.Empty,
            ["access_token"] = token,
            ["published"] = "true"
        };

        // Each id becomes a form field such as attached_media[0] with the value
        // {"media_fbid":"123"}, keeping the upload order.
        for (var index = 0; index < mediaIds.Count; index++)
        {
            fields[$"attached_media[{index}]"] = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["media_fbid"] = mediaIds[index]
            });
        }

        // Scheduling applies only to the feed post; the photos themselves are always uploaded
        // unpublished.
        AddSchedule(fields, scheduledTimeUtc);

        using var feedContent = new FormUrlEncodedContent(fields);
        var postResponse = await SendRequiredAsync(
            HttpMethod.Post,
            $"{EscapePath(pageId)}/feed",
            feedContent,
            FacebookJsonContext.Default.FacebookObjectResponse,
            ct).ConfigureAwait(false);

        return Require(postResponse.Id, "post id");
    }

    // -------------------------------------------------------------------------
    // Reading feed
    // -------------------------------------------------------------------------

    public async Task<List<FacebookPostDto>> GetRecentPostsAsync(
        string pageId,
        string pageAccessToken,
        int limit = 15,
        CancellationToken ct = default)
    {
        // The range is 1 to 100 inclusive and is checked before the page id or token.
        if (limit is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), "Limit must be between 1 and 100.");
        }

        var path =
            $"{EscapePath(pageId)}/feed?fields=id,message,created_time,full_picture,permalink_url" +
            $"&limit={limit.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
            $"&access_token={Uri.EscapeDataString(Require(pageAccessToken, nameof(pageAccessToken)))}";

        // SendRequiredAsync places Facebook's error text in the exception message, which is what
        // the filter below searches.
        try
        {
            var response = await SendRequiredAsync(
                HttpMethod.Get,
                path,
                null,
                FacebookJsonContext.Default.FacebookFeedResponse,
                ct).ConfigureAwait(false);

            return response.Data;
        }
        catch (HttpRequestException ex) when (
            ex.Message.Contains("pages_read_engagement", StringComparison.OrdinalIgnoreCase))
        {
            // Only failures whose message names pages_read_engagement are rewrapped with guidance;
            // any other HttpRequestException propagates unchanged.
            throw new InvalidOperationException(
                "Facebook denied Page feed access. Check whether the connected user's token has pages_read_engagement granted. " +
                "If it is not granted, reconnect and approve it. If it is granted, configure Advanced Access / App Review for this permission " +
                "or enable Page Public Content Access in Meta App Dashboard. Facebook's response: " + ex.Message,
                ex);
        }
    }

    public async Task<List<FacebookPostDto>> GetAllPostsAsync(
        string pageId,
        string pageAccessToken,
        CancellationToken ct = default)
    {
        // Only the first request uses this relative path; later requests use the absolute next
        // link, which HttpClient sends as given without the base address.
        var path =
            $"{EscapePath(pageId)}/feed?fields=id,message,created_time,full_picture,permalink_url&limit=100" +
            $"&access_token={Uri.EscapeDataString(Require(pageAccessToken, nameof(pageAccessToken)))}";

        var allPosts = new List<FacebookPostDto>();
        // A repeated link would make the loop run forever, so each visited URL is recorded,
        // compared ordinally, and a repeat throws instead.
        var visitedCursors = new HashSet<string>(StringComparer.Ordinal);

        try
        {
            while (!string.IsNullOrWhiteSpace(path))
            {
                // Cancellation is checked before each page as well as passed into the request.
                ct.ThrowIfCancellationRequested();

                if (!visitedCursors.Add(path))
                {
                    throw new InvalidOperationException(
                        "Facebook returned a repeated feed paging cursor.");
                }

                var response = await SendRequiredAsync(
                    HttpMethod.Get,
                    path,
                    null,
                    FacebookJsonContext.Default.FacebookFeedResponse,
                    ct).ConfigureAwait(false);

                allPosts.AddRange(response.Data);

                // A response with no paging block or no next link yields an empty path, which ends
                // the loop.
                path = response.Paging?.Next ?? string.Empty;

                // A next link is followed only if it is absolute HTTPS on graph.facebook.com;
                // anything else throws, and the posts gathered so far are not returned.
                if (!string.IsNullOrEmpty(path) &&
                    (!Uri.TryCreate(path, UriKind.Absolute, out var nextUri) ||
                     nextUri.Scheme != Uri.UriSchemeHttps ||
                     !string.Equals(nextUri.Host, "graph.facebook.com", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException(
                        "Facebook returned an invalid feed paging URL.");
                }
            }
        }
        catch (HttpRequestException ex) when (
            ex.Message.Contains("pages_read_engagement", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Facebook denied Page feed access. Check pages_read_engagement permission or Page Public Content Access. " +
                "Facebook's response: " + ex.Message,
                ex);
        }

        return allPosts;
    }

    // -------------------------------------------------------------------------
    // Deleting
    // -------------------------------------------------------------------------

    public async Task DeletePostAsync(
        string postId,
        string pageAccessToken,
        CancellationToken ct = default)
    {
        // The whole post id is escaped as one path segment, so "123_456" is sent as is while a
        // slash would become %2F.
        var path =
            $"{EscapePath(postId)}" +
            $"?access_token={Uri.EscapeDataString(Require(pageAccessToken, nameof(pageAccessToken)))}";

        // With T as bool no type info is needed, because the bool branch reads the success flag
        // directly; the returned value is discarded since a missing confirmation already throws.
        await SendRequiredAsync<bool>(
            HttpMethod.Delete,
            path,
            null,
            null,
            ct).ConfigureAwait(false);
    }

    // -------------------------------------------------------------------------
    // Internal HTTP support
    // -------------------------------------------------------------------------

    private async Task<T>
        SendRequiredAsync<T>(
            HttpMethod method,
            string path,
            HttpContent? content,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>? typeInfo,
            CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = content
        };

        // The response is disposed when the method ends, after its body has been copied into a
        // byte array.
        using var response =
            await httpClient.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

        var body =
            await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            string message;

            // Only JsonException is caught here, so an error body that is not JSON still produces
            // an exception carrying the status code.
            try
            {
                var error = JsonSerializer.Deserialize(
                    body,
                    FacebookJsonContext.Default.FacebookErrorResponse);

                message =
                    string.IsNullOrWhiteSpace(error?.Error?.Message)
                        ? "No error details were provided."
                        : error.Error.Message;
            }
            catch (JsonException)
            {
                message = "The response body could not be parsed.";
            }

            throw new HttpRequestException(
                $"Facebook API returned {(int)response.StatusCode}: {message}",
                null,
                response.StatusCode);
        }

        // Delete responses must be a JSON object whose success property is literally true; false,
        // a missing property or any other value is treated as unconfirmed.
        if (typeof(T) == typeof(bool))
        {
            using var document = JsonDocument.Parse(body);

            if (document.RootElement.TryGetProperty("success", out var successElement) &&
                successElement.ValueKind == JsonValueKind.True)
            {
                return (T)(object)true;
            }

            throw new InvalidOperationException(
                "Facebook did not confirm the post deletion.");
        }

        // For any type other than bool a type descriptor is required, because deserialization uses
        // source-generated metadata only.
        if (typeInfo is null)
        {
            throw new InvalidOperationException(
                "A JSON type descriptor is required for this Facebook response.");
        }

        // A body that is the JSON literal null is turned into InvalidOperationException instead of
        // returning null to the caller.
        return JsonSerializer.Deserialize(body, typeInfo)
               ?? throw new InvalidOperationException(
                   "Facebook returned an empty or invalid response.");
    }

    /// <summary>
    /// Does nothing when no time is given; otherwise it validates the time and replaces any
    /// existing published value with false.
    /// </summary>
    private static void AddSchedule(
        IDictionary<string, string> fields,
        DateTimeOffset? scheduledTimeUtc)
    {
        if (scheduledTimeUtc is null)
        {
            return;
        }

        ValidateSchedule(scheduledTimeUtc.Value);

        fields["published"] = "false";
        fields["scheduled_publish_time"] =
            scheduledTimeUtc.Value
                .ToUniversalTime()
                .ToUnixTimeSeconds()
                .ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The window is measured from the current UTC time, for example 5 minutes ahead fails, 11
    /// minutes passes and 31 days fails; exactly 10 minutes or 30 days ahead is still accepted.
    /// </summary>
    private static void ValidateSchedule(DateTimeOffset scheduledTimeUtc)
    {
        var now = DateTimeOffset.UtcNow;

        if (scheduledTimeUtc < now.AddMinutes(10) ||
            scheduledTimeUtc > now.AddDays(30))
        {
            throw new ArgumentOutOfRangeException(
                nameof(scheduledTimeUtc),
                "Scheduled publish time must be between 10 minutes and 30 days from now.");
        }
    }

    /// <summary>
    /// The value is checked and then escaped whole, so a blank id is reported under the parameter
    /// name "value".
    /// </summary>
    private static string EscapePath(string value) =>
        Uri.EscapeDataString(Require(value, nameof(value)));

    /// <summary>
    /// Returns the value unchanged when it has any non-whitespace character; null, empty and
    /// whitespace-only all raise ArgumentException naming the given parameter.
    /// </summary>
    private static string Require(string value, string parameterName)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        throw new ArgumentException("A value is required.", parameterName);
    }
}
