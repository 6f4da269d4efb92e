// A caller of Provider.Facebook, run on the Graph API stand-in in stubs/FakeGraphApi.
using FakeGraphApi;
using Provider.Facebook;

// The app id and secret given here are what the token exchange further down must send; the handler
// refuses a client_id or client_secret that differs.
var graph = new FakeGraphApiHandler("1234567890", "app-secret");
var user = graph.AddUser("short-lived-user-token");
// pages_read_engagement has to be granted, or the handler answers the feed reads further down with
// a 403 Forbidden.
user.Permissions["pages_show_list"] = "granted";
user.Permissions["pages_manage_posts"] = "granted";
user.Permissions["pages_read_engagement"] = "granted";
// This user has just this one Page, so the managed-page lists below hold one entry and index 0 is
// Corner Bakery.
graph.AddPage(user, "Corner Bakery");

// The handler serves only paths under /v26.0/ on graph.facebook.com, so the base address has to
// keep that host and path.
using var httpClient = new HttpClient(graph) { BaseAddress = new Uri("https://graph.facebook.com/v26.0/") };
var auth = new FacebookAuthService(httpClient);
var pages = new FacebookPageService(httpClient);

Console.WriteLine($"Authorization address: {auth.CreateAuthorizationUri("1234567890", "example-state")}");

var (userToken, managedPages) =
    await auth.ExchangeAccessTokenAsync("short-lived-user-token", "1234567890", "app-secret");
Console.WriteLine($"Long-lived user token: {userToken}");

foreach (var managed in managedPages)
{
    Console.WriteLine($"Managed Page: {managed.Id} {managed.Name}, Page token {managed.AccessToken}");
}

Console.WriteLine($"pages_read_engagement granted: {await auth.HasPageReadEngagementPermissionAsync(userToken)}");

// The Pages are fetched again with the long-lived user token, and every publish below sends this
// Page's own token.
var page = (await auth.GetManagedPagesAsync(userToken))[0];
var textPostId = await pages.PublishTextPostAsync(page.Id, page.AccessToken, "Fresh bread at 7.");
Console.WriteLine($"Text post: {textPostId}");

// The post is scheduled one hour ahead, inside the ten-minute to thirty-day window that the
// page-service tests expect the service to keep.
var scheduledPostId = await pages.PublishTextPostAsync(
    page.Id, page.AccessToken, "Croissants in an hour.", DateTimeOffset.UtcNow.AddHours(1));
Console.WriteLine($"Scheduled text post: {scheduledPostId}");

var photoId = await pages.PublishPhotoPostAsync(
    page.Id, page.AccessToken, MakeBitmap(200, 120, 40), "loaf.bmp", "Today's loaf");
Console.WriteLine($"Photo post: {photoId}");

// The three one-colour images become one feed post; the tests expect each photo to be stored
// unpublished and the post to carry all three photo ids.
var albumPostId = await pages.PublishPhotoAlbumPostAsync(
    page.Id,
    page.AccessToken,
    [MakeBitmap(255, 0, 0), MakeBitmap(0, 255, 0), MakeBitmap(0, 0, 255)],
    "Three colours of macarons");
Console.WriteLine($"Album post: {albumPostId}");

// The scheduled post is missing from both lists, because the handler leaves out a post that is
// unpublished until its scheduled time has passed.
PrintPosts("Recent posts", await pages.GetRecentPostsAsync(page.Id, page.AccessToken));
PrintPosts("All posts", await pages.GetAllPostsAsync(page.Id, page.AccessToken));

await pages.DeletePostAsync(textPostId, page.AccessToken);
Console.WriteLine($"Deleted post: {textPostId}");

PrintPosts("Recent posts after the delete", await pages.GetRecentPostsAsync(page.Id, page.AccessToken));

// The handler drops fields that have no value, such as full_picture on a text post, and those
// nulls print as nothing in the interpolated line.
static void PrintPosts(string title, IEnumerable<Provider.Facebook.Models.FacebookPostDto> posts)
{
    Console.WriteLine($"{title}:");

    foreach (var post in posts)
    {
        Console.WriteLine($"  {post.CreatedTime} {post.Id} \"{post.Message}\" {post.FullPicture} {post.PermalinkUrl}");
    }
}

// A 2 x 2 pixel, 24-bit BMP image of one colour.
static byte[] MakeBitmap(byte red, byte green, byte blue)
{
    using var stream = new MemoryStream();
    using var writer = new BinaryWriter(stream);

    writer.Write("BM"u8);
    // The file size is the 54-byte header plus 16 bytes of pixels: each row is 2 pixels of 3
    // bytes, that is 6 bytes, padded to 8 to reach a multiple of 4.
    writer.Write(54 + 16);
    // These are the two reserved 16-bit fields, written together as one zero int.
    writer.Write(0);
    // The pixels begin after the 14-byte file header and the 40-byte info header, that is at
    // offset 54.
    writer.Write(54);
    writer.Write(40);
    writer.Write(2);
    writer.Write(2);
    // The image has one colour plane and 24 bits per pixel.
    writer.Write((short)1);
    writer.Write((short)24);
    // Compression 0 means the pixels are stored uncompressed, and the 16 after it is their byte
    // count.
    writer.Write(0);
    writer.Write(16);
    // These are four zero ints: the horizontal and vertical resolution, the colours used and the
    // important colours.
    writer.Write(new byte[16]);

    for (var row = 0; row < 2; row++)
    {
        // BMP stores each pixel in blue, green, red order, and every row ends with two padding
        // bytes.
        writer.Write([blue, green, red, blue, green, red, 0, 0]);
    }

    writer.Flush();
    return stream.ToArray();
}
