/*
 * The packet that cancels one websocket subscription: a fixed Unsubscribe opcode plus a required
 * data object, rejected when null.
 */
using Newtonsoft.Json;

namespace Core.WebSocket
{
    public class UnsubscribeRequest
    {
        [JsonProperty("opcode")] public ClientSentPacketOpCode OpCode { get; } = ClientSentPacketOpCode.Unsubscribe;

        public UnsubscribeRequest(UnsubscribeData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        [JsonProperty] public UnsubscribeData Data { get; }
    }
}
