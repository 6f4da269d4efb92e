/*
 * Tests FacebookAuthService against an in-memory Graph handler. xUnit builds a new instance for
 * each test, so each test starts with a fresh handler. That handler expects app id app-1 and
 * secret secret-1, and it holds one user with the short-lived token short-1 who manages one Page.
 */
using FakeGraphApi;

namespace Provider.Facebook.Tests;

public sealed class FacebookAuthServiceTests
{
    private readonly FakeGraphApiHandler graph = new("app-1", "secret-1");
    private readonly FakeGraphUser user;
    private readonly FakeGraphPage page;
    private readonly FacebookAuthService service;

    public FacebookAuthServiceTests()
    {
        user = graph.AddUser("short-1");
        page = graph.AddPage(user, "Bakery");
        service = new FacebookAuthService(
            new HttpClient(graph) { BaseAddress = new Uri("https://graph.facebook.com/v26.0/") });
    }

    [Fact]
    public void CreateAuthorizationUri_CarriesAppScopesAndState_AndRefusesBlankAppId()
    {
        var uri = service.CreateAuthorizationUri("1234", "state 1");

        // GetLeftPart(UriPartial.Path) drops the query, so only the scheme, host and dialog path
        // are compared here.
        Assert.Equal("https://www.facebook.com/v26.0/dialog/oauth", uri.GetLeftPart(UriPartial.Path));
        Assert.Contains("client_id=1234", uri.Query);
        Assert.Contains(
            "redirect_uri=" + Uri.EscapeDataString("https://www.facebook.com/connect/login_success.html"),
            uri.Query);
        // The commas between the three scopes must be percent-encoded as %2C.
        Assert.Contains("scope=pages_show_list%2Cpages_manage_posts%2Cpages_read_engagement", uri.Query);
        Assert.Contains("response_type=token", uri.Query);
        // The space in "state 1" must be encoded as %20, not as a plus sign.
        Assert.Contains("state=state%201", uri.Query);
        Assert.Throws<ArgumentException>(() => service.CreateAuthorizationUri(" ", "state"));
    }

    [Fact]
    public async Task ExchangeAccessTokenAsync_ReturnsTheLongLivedTokenAndThePages()
    {
        var (token, pages) = await service.ExchangeAccessTokenAsync("short-1", "app-1", "secret-1");

        // A successful exchange adds one long-lived token to the user, so Single finds it and also
        // fails if a second token was made.
        Assert.Equal(user.LongLivedTokens.Single(), token);
        var managed = Assert.Single(pages);
        Assert.Equal((page.Id, "Bakery", page.AccessToken), (managed.Id, managed.Name, managed.AccessToken));
    }

    [Fact]
    public async Task ExchangeAccessTokenAsync_CarriesGraphsErrorMessage_ForAWrongSecret()
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(
            () => service.ExchangeAccessTokenAsync("short-1", "app-1", "wrong"));

        Assert.Contains("Error validating client secret.", error.Message);
        // The handler checks the secret before it looks up the user, so a failed exchange mints no
        // long-lived token.
        Assert.Empty(user.LongLivedTokens);
    }

    [Fact]
    public async Task GetManagedPagesAsync_ReturnsThePagesWithTheirTokens()
    {
        // The short-lived token also works for me/accounts, because the handler accepts either
        // kind of user token.
        var managed = Assert.Single(await service.GetManagedPagesAsync("short-1"));

        Assert.Equal((page.Id, page.AccessToken), (managed.Id, managed.AccessToken));
    }

    [Fact]
    public async Task HasPageReadEngagementPermissionAsync_IsTrueOnlyWhenGranted()
    {
        user.Permissions["pages_show_list"] = "granted";
        user.Permissions["pages_read_engagement"] = "declined";
        // A declined pages_read_engagement gives false even though another permission is granted.
        Assert.False(await service.HasPageReadEngagementPermissionAsync("short-1"));

        user.Permissions["pages_read_engagement"] = "granted";
        Assert.True(await service.HasPageReadEngagementPermissionAsync("short-1"));
    }
}
