/*
 * Server-sent packet: an opcode, serialized as opcode, plus untyped data.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;
public class ResultPacket
{
    [JsonProperty("opcode")]
    public ServerSentPackageOpCode OpCode { get; set; }

    [JsonProperty]
    public object? Data { get; set; }
}
