/*
 * Subscribe packet whose opcode is always Subscribe; the constructor rejects null data with
 * ArgumentNullException, so Data is never null.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;
public class SubscribeRequest
{
    public SubscribeRequest(SubscribeData data)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    [JsonProperty("opcode")]
    public ClientSentPacketOpCode OpCode { get; } = ClientSentPacketOpCode.Subscribe;

    [JsonProperty]
    public SubscribeData Data { get; }
}
