/*
 * The JsonProperty names map each property to its snake_case JSON field, so Newtonsoft reads and
 * writes Secret as client_secret and GrantType as grant_type.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

/// <summary>
/// Client-credentials token request.
/// </summary>
public class AuthorizationInputDto
{
    [JsonProperty("client_id")]
    public string? ClientId { get; set; }

    [JsonProperty("client_secret")]
    public string? Secret { get; set; }

    [JsonProperty("scope")]
    public string? Scope { get; set; }

    [JsonProperty("grant_type")]
    public string? GrantType { get; set; }
}
