namespace Provider.Facebook.Tests;

public sealed class FacebookAuthServiceTests
{
    [Fact]
    public void CreateAuthorizationUri_CarriesAppScopesAndState_AndRefusesBlankAppId()
    {
        var service = new FacebookAuthService(new HttpClient());

        var uri = service.CreateAuthorizationUri("1234", "state 1");

        Assert.Equal("https://www.facebook.com/v26.0/dialog/oauth", uri.GetLeftPart(UriPartial.Path));
        Assert.Contains("client_id=1234", uri.Query);
        Assert.Contains(
            "redirect_uri=" + Uri.EscapeDataString("https://www.facebook.com/connect/login_success.html"),
            uri.Query);
        Assert.Contains("scope=pages_show_list%2Cpages_manage_posts%2Cpages_read_engagement", uri.Query);
        Assert.Contains("response_type=token", uri.Query);
        Assert.Contains("state=state%201", uri.Query);
        Assert.Throws<ArgumentException>(() => service.CreateAuthorizationUri(" ", "state"));
    }
}
