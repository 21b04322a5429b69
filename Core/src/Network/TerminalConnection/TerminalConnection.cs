/*
 * Wraps a terminal's accepted connection to the service. TerminalListener reads the first line
 * itself, then hands over the client and that same reader. ReceiveStatusAsync merges each further
 * JSON line into TerminalStatus and raises TerminalStatusChanged after each one.
 * ReportConnectionStatus goes the other way, writing the current ConnectionStatus as one
 * camel-cased line.
 */
using System.Net.Sockets;
using Core.Network.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Core.Network.TerminalConnection;

public delegate void TerminalStatusChangedEventHandler(TerminalConnection sender);

/// <summary>
/// A terminal's own connection to the service: it sends its status as JSON lines and is told its
/// connection status.
/// </summary>
public class TerminalConnection
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;

    /// <summary>
    /// The reader is reused, not recreated, because it may already have buffered bytes past the
    /// first line.
    /// </summary>
    public TerminalConnection(string terminalId, TcpClient client, StreamReader reader)
    {
        TerminalId = terminalId;
        _client = client;
        _reader = reader;
        _writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    public string TerminalId { get; }

    /// <summary>
    /// Filled in place by PopulateObject, so handlers keep seeing the same object. Fields that are
    /// absent from a status line keep their earlier values.
    /// </summary>
    public TerminalStatus TerminalStatus { get; } = new();

    public ConnectionStatus ConnectionStatus { get; } = new();

    public event TerminalStatusChangedEventHandler? TerminalStatusChanged;

    public async Task ReportConnectionStatus()
    {
        await _writer.WriteLineAsync(JsonConvert.SerializeObject(ConnectionStatus, JsonSettings));
    }

    /// <summary>
    /// Reads the status lines until the terminal closes the connection.
    /// </summary>
    public async Task ReceiveStatusAsync(CancellationToken ct)
    {
        while (await _reader.ReadLineAsync(ct) is { } line)
        {
            // For example, {"idle":false,"jobs":2} sets Idle and Jobs and leaves UserId unchanged;
            // a malformed line throws JsonException and ends the loop.
            JsonConvert.PopulateObject(line, TerminalStatus, JsonSettings);
            TerminalStatusChanged?.Invoke(this);
        }
    }

    public Task CloseAsync()
    {
        _client.Close();
        return Task.CompletedTask;
    }
}

public class TerminalStatus
{
    /// <summary>
    /// Idle with no user and no jobs until the terminal's first status line arrives.
    /// </summary>
    public bool Idle { get; set; } = true;
    public int? UserId { get; set; }
    public int Jobs { get; set; }
}

/// <summary>
/// Starts with Hello at Unknown and Heartbeat at Success, written with enum numbers, e.g.
/// {"hello":2,"heartbeat":0}.
/// </summary>
public class ConnectionStatus
{
    public HelloResultResult Hello { get; set; } = HelloResultResult.Unknown;
    public HeartbeatResultResult Heartbeat { get; set; } = HeartbeatResultResult.Success;
}
