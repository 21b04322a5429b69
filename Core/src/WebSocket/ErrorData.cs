/*
 * Error payload: a code, plus text serialized under the key msg.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;
public class ErrorData
{
    [JsonProperty]
    public ErrorCode Code { get; set; }

    [JsonProperty("msg")]
    public string? Message { get; set; }
}
