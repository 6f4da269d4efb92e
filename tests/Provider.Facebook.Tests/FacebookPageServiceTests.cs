/*
 * Tests FacebookPageService end to end against the in-memory Graph handler. Each test builds a
 * fresh handler with one user, who has granted pages_read_engagement, and one Page. Each test
 * checks what the service returns and also the photos and posts stored on that Page. Feed reads
 * pass through the handler's filter, so scheduled and unpublished posts can be inspected only
 * through page.Posts.
 */
using System.Globalization;
using FakeGraphApi;

namespace Provider.Facebook.Tests;

public sealed class FacebookPageServiceTests
{
    /// <summary>
    /// Three bytes are enough, since the handler checks only that an upload is not empty, not that
    /// it is an image.
    /// </summary>
    private static readonly byte[] Image = [1, 2, 3];

    private readonly FakeGraphUser user;
    private readonly FakeGraphPage page;
    private readonly FacebookPageService service;

    public FacebookPageServiceTests()
    {
        var graph = new FakeGraphApiHandler("app-1", "secret-1");
        user = graph.AddUser("short-1");
        user.Permissions["pages_read_engagement"] = "granted";
        page = graph.AddPage(user, "Bakery");
        service = new FacebookPageService(
            new HttpClient(graph) { BaseAddress = new Uri("https://graph.facebook.com/v26.0/") });
    }

    [Fact]
    public async Task PublishTextPostAsync_PublishesNow_OrSchedules()
    {
        var scheduledTime = DateTimeOffset.UtcNow.AddHours(1);

        var postId = await service.PublishTextPostAsync(page.Id, page.AccessToken, "Fresh bread");
        var scheduledId = await service.PublishTextPostAsync(page.Id, page.AccessToken, "Later", scheduledTime);

        // Only the immediate post shows in the feed: the scheduled one is unpublished and its time
        // has not come yet.
        var feedPost = Assert.Single(await service.GetRecentPostsAsync(page.Id, page.AccessToken));
        Assert.Equal((postId, "Fresh bread"), (feedPost.Id, feedPost.Message));
        var scheduled = Assert.Single(page.Posts, post => post.Id == scheduledId);
        Assert.False(scheduled.Published);
        // The times are compared in whole Unix seconds, because the handler reads
        // scheduled_publish_time as seconds and loses any fraction.
        Assert.Equal(scheduledTime.ToUnixTimeSeconds(), scheduled.ScheduledPublishTime?.ToUnixTimeSeconds());
    }

    [Fact]
    public async Task PublishPhotoPostAsync_PublishesNow_OrSchedules()
    {
        var photoId = await service.PublishPhotoPostAsync(page.Id, page.AccessToken, Image, "loaf.jpg", "Loaf");
        await service.PublishPhotoPostAsync(
            page.Id, page.AccessToken, Image, "later.png", "Later", DateTimeOffset.UtcNow.AddDays(2));

        // Photos are stored in upload order, so index 0 is the immediate photo. The scheduled
        // photo still gets a post, at Posts[1], which the feed hides.
        var photo = page.Photos[0];
        Assert.Equal((photoId, "Loaf"), (photo.Id, photo.Caption));
        Assert.Equal(Image, photo.Source);
        var feedPost = Assert.Single(await service.GetRecentPostsAsync(page.Id, page.AccessToken));
        Assert.Equal("Loaf", feedPost.Message);
        // The handler builds full_picture from the post's first photo id, so the URL contains that
        // id.
        Assert.Contains(photoId, feedPost.FullPicture);
        Assert.NotNull(page.Posts[1].ScheduledPublishTime);
    }

    [Fact]
    public async Task PublishPhotoAlbumPostAsync_MakesOneFeedPostOfAllPhotos()
    {
        var postId = await service.PublishPhotoAlbumPostAsync(
            page.Id, page.AccessToken, [Image, [4, 5], [6]], "Three");

        // All three photos are stored unpublished and no post is made for any of them. The handler
        // refuses to attach a photo that is already published or that belongs to another Page.
        Assert.Equal(3, page.Photos.Count);
        Assert.All(page.Photos, photo => Assert.False(photo.Published));
        var post = Assert.Single(page.Posts);
        Assert.Equal((postId, "Three"), (post.Id, post.Message));
        // The post lists its photo ids in the same order as the uploads.
        Assert.Equal(page.Photos.Select(photo => photo.Id), post.PhotoIds);
        Assert.Single(await service.GetRecentPostsAsync(page.Id, page.AccessToken));
    }

    [Fact]
    public async Task GetRecentPostsAsync_ReturnsTheNewestPostsFirst_UpToTheLimit()
    {
        foreach (var message in new[] { "one", "two", "three" })
        {
            await service.PublishTextPostAsync(page.Id, page.AccessToken, message);
        }

        var posts = await service.GetRecentPostsAsync(page.Id, page.AccessToken, limit: 2);

        // The handler returns the newest post first, so a limit of 2 keeps "three" and "two" out
        // of the three posts.
        Assert.Equal(["three", "two"], posts.Select(post => post.Message));
        var createdTime = DateTimeOffset.ParseExact(posts[0].CreatedTime!, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        // The handler stamps each post with the current UTC time, so the first post falls within
        // the last minute.
        Assert.InRange(createdTime, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        // Post ids have the form pageId_id, and the permalink ends with the part after the
        // underscore.
        Assert.EndsWith(posts[0].Id.Split('_')[1], posts[0].PermalinkUrl);
    }

    [Fact]
    public async Task GetAllPostsAsync_FollowsPagingOverMoreThanOneHundredPosts()
    {
        // The handler returns at most 100 posts per request, so the full list of 105 can come back
        // only by following paging.next.
        for (var index = 0; index < 105; index++)
        {
            await service.PublishTextPostAsync(page.Id, page.AccessToken, $"post {index}");
        }

        var posts = await service.GetAllPostsAsync(page.Id, page.AccessToken);

        // Across the page boundary the order stays newest first, from post 104 down to post 0,
        // with no gaps or repeats.
        Assert.Equal(Enumerable.Range(0, 105).Reverse().Select(index => $"post {index}"), posts.Select(post => post.Message));
    }

    [Fact]
    public async Task DeletePostAsync_RemovesThePost_AndRefusesAnUnknownOne()
    {
        var postId = await service.PublishTextPostAsync(page.Id, page.AccessToken, "Gone soon");

        await service.DeletePostAsync(postId, page.AccessToken);

        // The handler removes a deleted post outright, so the second delete finds nothing and
        // Graph's message reaches the HttpRequestException.
        Assert.Empty(page.Posts);
        var error = await Assert.ThrowsAsync<HttpRequestException>(
            () => service.DeletePostAsync(postId, page.AccessToken));
        Assert.Contains($"Object with ID '{postId}' does not exist", error.Message);
    }

    [Fact]
    public async Task Publishing_RefusesAScheduleOutsideTenMinutesToThirtyDays()
    {
        // The handler accepts any schedule, so the empty Posts at the end shows that the service
        // refused 5 minutes and 31 days ahead without publishing.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.PublishTextPostAsync(
            page.Id, page.AccessToken, "Soon", DateTimeOffset.UtcNow.AddMinutes(5)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.PublishTextPostAsync(
            page.Id, page.AccessToken, "Far", DateTimeOffset.UtcNow.AddDays(31)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.PublishPhotoPostAsync(
            page.Id, page.AccessToken, Image, "a.png", "Soon", DateTimeOffset.UtcNow.AddMinutes(5)));

        Assert.Empty(page.Posts);
    }

    [Fact]
    public async Task PublishingPhotos_RefusesBadImageCountsAndEmptyImages()
    {
        // The test expects an empty list, 21 images and one empty image in a set all to be refused
        // before anything is stored.
        await Assert.ThrowsAsync<ArgumentException>(() => service.PublishPhotoAlbumPostAsync(
            page.Id, page.AccessToken, [], "None"));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.PublishPhotoAlbumPostAsync(
            page.Id, page.AccessToken, Enumerable.Repeat(Image, 21).ToList(), "Too many"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.PublishPhotoAlbumPostAsync(
            page.Id, page.AccessToken, [Image, []], "One empty"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.PublishPhotoPostAsync(
            page.Id, page.AccessToken, [], "a.png", "Empty"));

        Assert.Empty(page.Posts);
    }

    [Fact]
    public async Task GetRecentPostsAsync_RefusesALimitOutsideOneToOneHundred()
    {
        // The handler itself would clamp 0 and 101 into the range 1 to 100, so these exceptions
        // have to come from the service.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => service.GetRecentPostsAsync(page.Id, page.AccessToken, limit: 0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => service.GetRecentPostsAsync(page.Id, page.AccessToken, limit: 101));
    }

    [Fact]
    public async Task ReadingTheFeed_WithoutPagesReadEngagement_NamesThePermission()
    {
        // With the permission declined, the handler answers feed reads with a 403, and the service
        // is expected to throw an InvalidOperationException that names the permission.
        user.Permissions["pages_read_engagement"] = "declined";

        var recent = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.GetRecentPostsAsync(page.Id, page.AccessToken));
        var all = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.GetAllPostsAsync(page.Id, page.AccessToken));

        Assert.Contains("pages_read_engagement", recent.Message);
        Assert.Contains("pages_read_engagement", all.Message);
    }
}
