using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Controllers.DTOs;

/// <summary>
/// A release request for a terminal; its JSON is passed on unchanged.
/// </summary>
public class JobReleaseInputDto
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}
