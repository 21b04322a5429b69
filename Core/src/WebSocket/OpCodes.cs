namespace Core.WebSocket;

/// <summary>
/// Opcodes of the packets the server sends; written as numbers.
/// </summary>
public enum ServerSentPackageOpCode
{
    Message,
    Error,
    Result
}

/// <summary>
/// Opcodes of the packets this client sends; written as numbers.
/// </summary>
public enum ClientSentPacketOpCode
{
    Subscribe,
    Unsubscribe
}

public enum ErrorCode
{
    Unknown
}
