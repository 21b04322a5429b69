/*
 * Subscription payload: an auth token, a topic and optional equality filters.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;
public class SubscribeData
{
    [JsonProperty]
    public string? AuthToken { get; set; }

    [JsonProperty]
    public string? Topic { get; set; }

    [JsonProperty]
    public SubscribeFilter[]? Filter { get; set; }
}
