/*
 * Unsubscribe payload carrying only the numeric id.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;
public class UnsubscribeData
{
    [JsonProperty]
    public int Id { get; set; }
}
