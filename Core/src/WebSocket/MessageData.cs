/*
 * Message payload: a numeric id, an optional topic, and free-form JSON parameters kept as a
 * JObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.WebSocket;
public class MessageData
{
    [JsonProperty]
    public int Id { get; set; }

    [JsonProperty]
    public string? Topic { get; set; }

    [JsonProperty]
    public JObject? Params { get; set; }
}
