// Stand-in for Facebook's Graph API, written for this project from Provider.Facebook's own calls.
// It answers in process as the HttpMessageHandler of the library's HttpClient
// (BaseAddress https://graph.facebook.com/v26.0/), keeps its state in memory,
// and answers only the requests that the library sends.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace FakeGraphApi;

public sealed class FakeGraphApiHandler(string appId, string appSecret) : HttpMessageHandler
{
    private const string Root = "https://graph.facebook.com/v26.0/";

    private readonly List<FakeGraphUser> users = [];
    private readonly Lock gate = new();
    private long lastId = 100_000_000_000_000;

    public FakeGraphUser AddUser(string shortLivedToken)
    {
        lock (gate)
        {
            var user = new FakeGraphUser(shortLivedToken);
            users.Add(user);
            return user;
        }
    }

    public FakeGraphPage AddPage(FakeGraphUser user, string name)
    {
        lock (gate)
        {
            var page = new FakeGraphPage(NewId(), name, NewToken(), user);
            user.Pages.Add(page);
            return page;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var parameters = QueryHelpers.ParseQuery(uri.Query)
            .ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        byte[]? source = null;

        if (request.Content?.Headers.ContentType?.MediaType == "multipart/form-data")
        {
            var boundary = HeaderUtilities.RemoveQuotes(request.Content.Headers.ContentType.Parameters
                .First(parameter => parameter.Name == "boundary").Value).Value!;
            var reader = new MultipartReader(
                boundary,
                await request.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));

            while (await reader.ReadNextSectionAsync(cancellationToken).ConfigureAwait(false) is { } section)
            {
                using var buffer = new MemoryStream();
                await section.Body.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
                var name = HeaderUtilities.RemoveQuotes(section.GetContentDispositionHeader()!.Name).Value!;

                if (name == "source")
                {
                    source = buffer.ToArray();
                }
                else
                {
                    parameters[name] = Encoding.UTF8.GetString(buffer.ToArray());
                }
            }
        }
        else if (request.Content is not null)
        {
            var body = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            foreach (var pair in QueryHelpers.ParseQuery(body))
            {
                parameters[pair.Key] = pair.Value.ToString();
            }
        }

        // Only /v26.0/ on graph.facebook.com is served here and anything else gets a 404, whereas
        // the real Graph API also serves other versions.
        if (uri.Host != "graph.facebook.com" || !uri.AbsolutePath.StartsWith("/v26.0/", StringComparison.Ordinal))
        {
            return Answer(HttpStatusCode.NotFound, Failure($"Unknown address {uri}."));
        }

        var segments = uri.AbsolutePath["/v26.0/".Length..].Split('/').Select(Uri.UnescapeDataString).ToArray();

        try
        {
            lock (gate)
            {
                return Answer(HttpStatusCode.OK, (request.Method.Method, segments) switch
                {
                    ("GET", ["oauth", "access_token"]) => ExchangeToken(parameters),
                    ("GET", ["me", "accounts"]) => new
                    {
                        data = UserFor(parameters).Pages
                            .Select(page => new { id = page.Id, name = page.Name, access_token = page.AccessToken })
                    },
                    ("GET", ["me", "permissions"]) => new
                    {
                        data = UserFor(parameters).Permissions
                            .Select(permission => new { permission = permission.Key, status = permission.Value })
                    },
                    ("POST", [var pageId, "feed"]) => PublishPost(PageFor(pageId, parameters), parameters),
                    ("POST", [var pageId, "photos"]) => PublishPhoto(PageFor(pageId, parameters), parameters, source),
                    ("GET", [var pageId, "feed"]) => ReadFeed(PageFor(pageId, parameters), parameters),
                    ("DELETE", [var postId]) => DeletePost(postId, parameters),
                    _ => throw new GraphException($"Unknown path components: {request.Method} {uri.AbsolutePath}")
                });
            }
        }
        catch (GraphException ex)
        {
            return Answer(ex.Status, Failure(ex.Message));
        }
    }

    private object ExchangeToken(Dictionary<string, string> parameters)
    {
        if (parameters.GetValueOrDefault("grant_type") != "fb_exchange_token")
        {
            throw new GraphException("Unsupported grant_type.");
        }

        if (parameters.GetValueOrDefault("client_id") != appId)
        {
            throw new GraphException("Error validating application. Invalid application ID.");
        }

        if (parameters.GetValueOrDefault("client_secret") != appSecret)
        {
            throw new GraphException("Error validating client secret.");
        }

        var user = users.FirstOrDefault(candidate =>
                       candidate.ShortLivedToken == parameters.GetValueOrDefault("fb_exchange_token"))
                   ?? throw new GraphException("Invalid OAuth access token.", HttpStatusCode.Unauthorized);
        var token = NewToken();
        user.LongLivedTokens.Add(token);

        return new { access_token = token, token_type = "bearer", expires_in = 5_184_000 };
    }

    private object PublishPost(FakeGraphPage page, Dictionary<string, string> parameters)
    {
        var photoIds = new List<string>();

        for (var index = 0; parameters.TryGetValue($"attached_media[{index}]", out var media); index++)
        {
            var photoId = JsonDocument.Parse(media).RootElement.GetProperty("media_fbid").GetString();

            if (!page.Photos.Any(photo => photo.Id == photoId && !photo.Published))
            {
                throw new GraphException($"(#100) media_fbid {photoId} is not an unpublished photo of this Page.");
            }

            photoIds.Add(photoId!);
        }

        var message = parameters.GetValueOrDefault("message") ?? string.Empty;

        if (message.Length == 0 && photoIds.Count == 0)
        {
            throw new GraphException("(#100) Requires one of the params: message, attached_media.");
        }

        var post = NewPost(page, NewId(), message, parameters, photoIds);
        return new { id = post.Id };
    }

    private object PublishPhoto(FakeGraphPage page, Dictionary<string, string> parameters, byte[]? source)
    {
        if (source is null || source.Length == 0)
        {
            throw new GraphException("(#324) Requires upload file.");
        }

        var id = NewId();
        var caption = parameters.GetValueOrDefault("caption") ?? string.Empty;
        var published = parameters.GetValueOrDefault("published") != "false";
        page.Photos.Add(new FakeGraphPhoto(id, source, caption, published));

        if (published || parameters.ContainsKey("scheduled_publish_time"))
        {
            NewPost(page, id, caption, parameters, [id]);
        }

        return new { id };
    }

    private static object ReadFeed(FakeGraphPage page, Dictionary<string, string> parameters)
    {
        if (page.User.Permissions.GetValueOrDefault("pages_read_engagement") != "granted")
        {
            throw new GraphException(
                "(#10) This endpoint requires the 'pages_read_engagement' permission or the " +
                "'Page Public Content Access' feature.",
                HttpStatusCode.Forbidden);
        }

        var fields = (parameters.GetValueOrDefault("fields") ?? "id").Split(',');
        var limit = Math.Clamp(int.Parse(parameters.GetValueOrDefault("limit") ?? "25", CultureInfo.InvariantCulture), 1, 100);
        var offset = int.Parse(parameters.GetValueOrDefault("after") ?? "0", CultureInfo.InvariantCulture);
        var now = DateTimeOffset.UtcNow;
        var posts = page.Posts
            .Where(post => post.Published || post.ScheduledPublishTime <= now)
            .Reverse()
            .ToList();

        var data = posts.Skip(offset).Take(limit).Select(post =>
        {
            var values = new Dictionary<string, object?>
            {
                ["id"] = post.Id,
                ["message"] = post.Message.Length == 0 ? null : post.Message,
                ["created_time"] = (post.ScheduledPublishTime ?? post.CreatedTime).UtcDateTime
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'+0000'", CultureInfo.InvariantCulture),
                ["full_picture"] = post.PhotoIds.Count == 0 ? null : $"{Root}{post.PhotoIds[0]}/picture",
                ["permalink_url"] = $"https://www.facebook.com/{page.Id}/posts/{post.Id.Split('_')[1]}"
            };

            return values.Where(pair => fields.Contains(pair.Key) && pair.Value is not null)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }).ToList();

        if (offset + limit >= posts.Count)
        {
            return new { data };
        }

        parameters["after"] = (offset + limit).ToString(CultureInfo.InvariantCulture);
        var next = QueryHelpers.AddQueryString($"{Root}{Uri.EscapeDataString(page.Id)}/feed", parameters!);
        return new { data, paging = new { next } };
    }

    private object DeletePost(string postId, Dictionary<string, string> parameters)
    {
        var page = PageFor(null, parameters);
        var post = page.Posts.FirstOrDefault(candidate => candidate.Id == postId)
                   ?? throw new GraphException(
                       $"Unsupported delete request. Object with ID '{postId}' does not exist, " +
                       "cannot be loaded due to missing permissions, or does not support this operation.");

        page.Posts.Remove(post);
        return new { success = true };
    }

    private FakeGraphPost NewPost(
        FakeGraphPage page,
        string id,
        string message,
        Dictionary<string, string> parameters,
        List<string> photoIds)
    {
        var published = parameters.GetValueOrDefault("published") != "false";
        // Any scheduled_publish_time is accepted here, while the real Graph API refuses a time
        // that is too soon or too far ahead.
        DateTimeOffset? scheduled = parameters.TryGetValue("scheduled_publish_time", out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(seconds, CultureInfo.InvariantCulture))
            : null;

        if (published && scheduled is not null)
        {
            throw new GraphException("(#100) A scheduled post must be sent with published=false.");
        }

        var post = new FakeGraphPost($"{page.Id}_{id}", message, DateTimeOffset.UtcNow, published, scheduled, photoIds);
        page.Posts.Add(post);
        return post;
    }

    private FakeGraphUser UserFor(Dictionary<string, string> parameters)
    {
        var token = parameters.GetValueOrDefault("access_token");

        // No token ever expires in this stub, whereas real short-lived user tokens last about an
        // hour or two and long-lived ones about sixty days.
        return users.FirstOrDefault(user => user.ShortLivedToken == token || user.LongLivedTokens.Contains(token!))
               ?? throw new GraphException("Invalid OAuth access token.", HttpStatusCode.Unauthorized);
    }

    private FakeGraphPage PageFor(string? pageId, Dictionary<string, string> parameters)
    {
        var token = parameters.GetValueOrDefault("access_token");
        var page = users.SelectMany(user => user.Pages).FirstOrDefault(candidate => candidate.AccessToken == token)
                   ?? throw new GraphException("Invalid OAuth access token.", HttpStatusCode.Unauthorized);

        return pageId is null || page.Id == pageId
            ? page
            : throw new GraphException($"(#200) The access token is not a Page token of {pageId}.", HttpStatusCode.Forbidden);
    }

    private string NewId() => (++lastId).ToString(CultureInfo.InvariantCulture);

    private static string NewToken() => "EAA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Errors here carry only a message, while real Graph error objects also hold fields such as
    /// type, code and fbtrace_id.
    /// </summary>
    private static object Failure(string message) => new { error = new { message } };

    private static HttpResponseMessage Answer(HttpStatusCode status, object body) =>
        new(status)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };

    private sealed class GraphException(string message, HttpStatusCode status = HttpStatusCode.BadRequest)
        : Exception(message)
    {
        public HttpStatusCode Status { get; } = status;
    }
}
