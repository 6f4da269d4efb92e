/*
 * Holds the user's permissions as pairs of a name and a status, such as granted or declined.
 */
namespace Provider.Facebook.Models;

internal sealed class FacebookPermissionsResponse
{
    public List<FacebookPermissionDto> Data { get; init; } = [];
}

internal sealed class FacebookPermissionDto
{
    public string? Permission { get; init; }

    public string? Status { get; init; }
}
