using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Network.Model;

/// <summary>
/// The server's license; its JSON is passed on to the terminals unchanged.
/// </summary>
public class License
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}
