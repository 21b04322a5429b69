// Stand-in for an ElraNo terminal (a printer running the package's embedded app). It listens on
// the device port (RalvirixTcpProvider.Port) at the address it is given, prints each command the
// service sends with its data, and answers it: its capabilities, an acknowledgement, or for a job
// release a result (NoTerminal until the service has sent it its package info). Given the
// service's terminal port and its id, it also connects to the service as the terminal, sends each
// status line typed on its input ({"idle": true, "userId": 7, "jobs": 1}) and prints the
// connection status it is told.
// Usage: ElraNoTerminal ADDRESS [SERVICE_TERMINAL_PORT TERMINAL_ID] [--fw VERSION] [--build DATE]
using System.Net;
using System.Net.Sockets;
using Core.Controllers.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ralvirix.Core;

namespace ElraNoTerminal;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var options = args.Where(arg => arg.StartsWith("--")).ToList();
        var positional = args.Where((arg, i) => !arg.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).ToArray();
        string Option(string name, string fallback) => options.Contains(name) ? args[Array.IndexOf(args, name) + 1] : fallback;

        var device = new Device(Console.Out, Option("--fw", "4.2.0"), Option("--build", "2026-11-30"));
        var listening = device.ListenAsync(IPAddress.Parse(positional[0]), CancellationToken.None);
        Console.WriteLine($"Terminal listening on {positional[0]}:{RalvirixTcpProvider.Port}");
        if (positional.Length >= 3)
        {
            await device.ConnectAsync(int.Parse(positional[1]), positional[2], Console.In, CancellationToken.None);
        }

        await listening;
    }
}

public class Device
{
    private readonly TextWriter _output;
    private readonly string _fwVersion;
    private readonly string _buildDate;
    private string? _terminalId;

    public Device(TextWriter output, string fwVersion, string buildDate)
    {
        _output = TextWriter.Synchronized(output);
        _fwVersion = fwVersion;
        _buildDate = buildDate;
    }

    public async Task ListenAsync(IPAddress address, CancellationToken ct)
    {
        var listener = new TcpListener(address, RalvirixTcpProvider.Port);
        listener.Start();
        try
        {
            while (true)
            {
                _ = ServeAsync(await listener.AcceptTcpClientAsync(ct), ct);
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                var request = JObject.Parse(line);
                var command = (string?) request["command"];
                var data = request["data"];
                await _output.WriteLineAsync($"{command} {data?.ToString(Formatting.None)}");
                await writer.WriteLineAsync(JsonConvert.SerializeObject(Answer(command, data)));
            }
        }
    }

    private object Answer(string? command, JToken? data)
    {
        switch (command)
        {
            case "capabilities":
                return new { fwVersion = _fwVersion, buildDate = _buildDate };
            case "packageInfo":
                _terminalId = (string?) data?["terminalId"];
                return new { ok = true };
            case "release":
                return _terminalId == null
                    ? new { result = TerminalErrorResult.NoTerminal, description = "No package info received" }
                    : new { result = TerminalErrorResult.Success, description = $"Released on {_terminalId}" };
            default:
                return new { ok = true };
        }
    }

    /// <summary>
    /// Connects to the service as the terminal; each input line is sent as a status.
    /// </summary>
    public async Task ConnectAsync(int servicePort, string terminalId, TextReader input, CancellationToken ct)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, servicePort, ct);
        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        await writer.WriteLineAsync(JsonConvert.SerializeObject(new { terminalId }));
        _ = Task.Run(async () =>
        {
            var reader = new StreamReader(client.GetStream());
            while (await reader.ReadLineAsync(ct) is { } status)
            {
                await _output.WriteLineAsync($"connection status {status}");
            }

            await _output.WriteLineAsync("connection closed by the service");
        }, ct);

        while (await input.ReadLineAsync(ct) is { } line)
        {
            await writer.WriteLineAsync(line);
        }

        // The end of the input disconnects the terminal.
    }
}
