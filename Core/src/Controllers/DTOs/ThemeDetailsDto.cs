using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Controllers.DTOs;

/// <summary>
/// A terminal theme as the server gives it; its JSON is passed on unchanged.
/// </summary>
public class ThemeDetailsDto
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}
