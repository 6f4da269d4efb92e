/*
 * Holds a Graph error body and keeps only the message inside its error object.
 */
namespace Provider.Facebook.Models;

internal sealed class FacebookErrorResponse
{
    public FacebookErrorDto? Error { get; init; }
}

internal sealed class FacebookErrorDto
{
    public string? Message { get; init; }
}
