/*
 * Holds one batch of feed posts and, when more remain, the address of the next batch in
 * paging.next.
 */
namespace Provider.Facebook.Models;

internal sealed class FacebookFeedResponse
{
    public List<FacebookPostDto> Data { get; init; } = [];

    public FacebookPagingDto? Paging { get; init; }
}

internal sealed class FacebookPagingDto
{
    public string? Next { get; init; }
}
