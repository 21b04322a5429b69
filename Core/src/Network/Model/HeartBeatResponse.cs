/*
 * An id with a heartbeat result; ConnectionStatus reports the same enum to terminals.
 */
#nullable disable

namespace Core.Network.Model;

public class HeartBeatResponse
{
    public string Id { get; set; }
    public HeartbeatResultResult Result { get; set; }
}

public enum HeartbeatResultResult
{
    Success,
    Failure
}
