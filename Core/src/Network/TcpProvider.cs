/*
 * Lets a package's terminal type send commands to its device over one TCP connection that is
 * opened lazily. Each public method picks a command name and payload and calls the typed
 * SendAsync, which deserializes the reply line. That in turn calls the string SendAsync, which
 * connects on first use, writes one camel-cased JSON line and reads one line back. The client,
 * reader and writer are shared by every call, and replies are paired with requests only by their
 * order, so calls on one provider are meant to be awaited one at a time.
 */
using System.Net.Sockets;
using Core.Controllers.DTOs;
using Core.Core;
using Core.Database.Model;
using Core.Network.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Core.Network;

/// <summary>
/// Talks to a terminal over TCP: each call writes one JSON line {"command", "data"} and reads one reply line.
/// The connection is opened by the first call and kept until the provider is disposed.
/// </summary>
public abstract class TcpProvider : IDisposable
{
    /// <summary>
    /// Property names are written in camel case, so TerminalModel goes out with fields like
    /// printerAddress and adminUsername.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    private readonly Terminal _terminal;
    private readonly int _port;
    /// <summary>
    /// Stays null until the first send connects; _reader and _writer are created with it over the
    /// same stream.
    /// </summary>
    private TcpClient? _client;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    /// <summary>
    /// port is the device's port. The address is read from TerminalModel.PrinterAddress at connect
    /// time, so a changed address only takes effect before the first call.
    /// </summary>
    protected TcpProvider(Terminal terminal, int port)
    {
        _terminal = terminal;
        _port = port;
    }

    /// <summary>
    /// Sends null data and reads the reply as CapabilitiesDto; for example {"fwVersion":"4.2.0"}
    /// sets FwVersion and leaves BuildDate null.
    /// </summary>
    public Task<CapabilitiesDto> GetCapabilities(CancellationToken ct = default)
        => SendAsync<CapabilitiesDto>("capabilities", null, ct);

    /// <summary>
    /// The package is fetched before anything is written. The terminal id, the server URL and the
    /// config held in ServerConfigStore are then sent together, with the config read at send time.
    /// </summary>
    public async Task SendPackageInfoAsync(PackageManager packageManager, CancellationToken ct = default)
    {
        var package = await packageManager.GetPackageAsync(ct);
        await SendAsync("packageInfo", new
        {
            terminalId = _terminal.Id,
            fennoNoUrl = package.FennoNoUrl,
            serverConfig = packageManager.ServerConfigStore.ServerConfig
        }, ct);
    }

    /// <summary>
    /// Sends the whole TerminalModel as the data, including the admin credentials and the vendor
    /// parameters.
    /// </summary>
    public Task ReconfigureAsync(CancellationToken ct = default)
        => SendAsync("reconfigure", _terminal.TerminalModel, ct);

    /// <summary>
    /// The license's extension-data fields are written as the data object, unchanged.
    /// </summary>
    public Task UpdateLicenseAsync(License license, CancellationToken ct = default)
        => SendAsync("license", license, ct);

    /// <summary>
    /// The anonymous object takes its field names from the parameters, e.g.
    /// {"jobId":5,"userId":7,"externalId":"x"}.
    /// </summary>
    public Task NotifyStartJobAsync(int jobId, int userId, string externalId, CancellationToken ct = default)
        => SendAsync("startJob", new { jobId, userId, externalId }, ct);

    public Task NotifyFinishJobAsync(int jobId, bool success, CancellationToken ct = default)
        => SendAsync("finishJob", new { jobId, success }, ct);

    /// <summary>
    /// The release's JSON goes out as received. The reply is read into TerminalApiErrorDto, where
    /// result 0 means Success and 1 means NoTerminal.
    /// </summary>
    public Task<TerminalApiErrorDto> SendReleaseRequestAsync(JobReleaseInputDto jobRelease, CancellationToken ct = default)
        => SendAsync<TerminalApiErrorDto>("release", jobRelease, ct);

    /// <summary>
    /// A reply that is the literal null deserializes to null and becomes an IOException. Malformed
    /// JSON throws a JsonException instead.
    /// </summary>
    private async Task<T> SendAsync<T>(string command, object? data, CancellationToken ct)
        => JsonConvert.DeserializeObject<T>(await SendAsync(command, data, ct), JsonSettings)
           ?? throw new IOException($"Terminal {_terminal.Id} answered {command} with nothing");

    private async Task<string> SendAsync(string command, object? data, CancellationToken ct)
    {
        // Connects lazily on the first command; every later command reuses the same stream.
        if (_client == null)
        {
            _client = new TcpClient();
            await _client.ConnectAsync(_terminal.TerminalModel.PrinterAddress, _port, ct);
            var stream = _client.GetStream();
            _reader = new StreamReader(stream);
            // AutoFlush sends each line immediately, and the "\n" terminator replaces the
            // platform's, so each request is exactly one newline-ended line.
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }

        // Wraps the command and its data in one object, e.g. {"command":"license","data":{...}}.
        // With null data it writes "data":null.
        await _writer!.WriteLineAsync(JsonConvert.SerializeObject(new { command, data }, JsonSettings).AsMemory(), ct);
        // ReadLineAsync returns null only at the end of the stream, which means the device closed
        // the connection.
        return await _reader!.ReadLineAsync(ct)
               ?? throw new IOException($"Terminal {_terminal.Id} closed the connection before answering {command}");
    }

    /// <summary>
    /// Disposes the reader, writer and client; since _client stays non-null, a disposed provider
    /// does not reconnect.
    /// </summary>
    public void Dispose()
    {
        _reader?.Dispose();
        _writer?.Dispose();
        _client?.Dispose();
        GC.SuppressFinalize(this);
    }
}
