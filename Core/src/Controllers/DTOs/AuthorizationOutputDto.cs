using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class AuthorizationOutputDto
{
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }

    /// <summary>
    /// Seconds the token can be used.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
