/*
 * Holds the id that Graph returns for a newly created or uploaded object.
 */
namespace Provider.Facebook.Models;

internal sealed class FacebookObjectResponse
{
    public string Id { get; init; } = string.Empty;
}
