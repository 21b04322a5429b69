/*
 * A hello's answer nests its result code inside HelloResult; a terminal's ConnectionStatus starts
 * at Unknown.
 */
#nullable disable

namespace Core.Network.Model;

public class HelloResponse
{
    public string Id { get; set; }
    public HelloResult Result { get; set; }
}

public class HelloResult
{
    public HelloResultResult Result { get; set; }
}

public enum HelloResultResult
{
    Success,
    InvalidConfiguration,
    Unknown
}
