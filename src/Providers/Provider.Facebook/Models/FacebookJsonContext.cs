using System.Text.Json.Serialization;

namespace Provider.Facebook.Models;

[JsonSerializable(typeof(FacebookPageListResponse))]
[JsonSerializable(typeof(FacebookPermissionsResponse))]
[JsonSerializable(typeof(FacebookFeedResponse))]
[JsonSerializable(typeof(FacebookObjectResponse))]
[JsonSerializable(typeof(FacebookTokenResponse))]
[JsonSerializable(typeof(FacebookErrorResponse))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class FacebookJsonContext : JsonSerializerContext;
