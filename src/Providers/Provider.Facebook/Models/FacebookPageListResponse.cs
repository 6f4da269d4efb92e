/*
 * Holds the Pages the user manages, each with its Page token, under the data key.
 */
namespace Provider.Facebook.Models;

internal sealed class FacebookPageListResponse
{
    public List<ManagedPageDto> Data { get; init; } = [];
}
