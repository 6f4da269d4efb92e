// Stand-in for Facebook's Graph API, written for this project from Provider.Facebook's own calls:
// the users, Pages, photos and posts that FakeGraphApiHandler keeps in memory.
namespace FakeGraphApi;

public sealed class FakeGraphUser(string shortLivedToken)
{
    public string ShortLivedToken { get; } = shortLivedToken;

    public List<string> LongLivedTokens { get; } = [];

    /// <summary>Permission name to its status: granted or declined.</summary>
    public Dictionary<string, string> Permissions { get; } = [];

    public List<FakeGraphPage> Pages { get; } = [];
}

public sealed class FakeGraphPage(string id, string name, string accessToken, FakeGraphUser user)
{
    public string Id { get; } = id;

    public string Name { get; } = name;

    public string AccessToken { get; } = accessToken;

    public FakeGraphUser User { get; } = user;

    public List<FakeGraphPhoto> Photos { get; } = [];

    /// <summary>The Page's posts in the order they were made, scheduled and unpublished ones included.</summary>
    public List<FakeGraphPost> Posts { get; } = [];
}

public sealed record FakeGraphPhoto(string Id, byte[] Source, string Caption, bool Published);

public sealed record FakeGraphPost(
    string Id,
    string Message,
    DateTimeOffset CreatedTime,
    bool Published,
    DateTimeOffset? ScheduledPublishTime,
    IReadOnlyList<string> PhotoIds);
