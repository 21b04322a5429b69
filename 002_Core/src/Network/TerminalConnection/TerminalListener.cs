using System.Net;
using System.Net.Sockets;
using Core.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Network.TerminalConnection;

/// <summary>
/// Accepts the terminals' own connections on OPT:TERMINALPORT. A terminal's first line names it
/// ({"terminalId": ID}) and puts its connection on the register's waiting list; each later line is
/// its status. When the terminal closes the connection it leaves the register.
/// </summary>
public class TerminalListener : BackgroundService
{
    private readonly TerminalRegister _terminalRegister;
    private readonly ILogger<TerminalListener> _logger;
    private readonly int _port;

    public TerminalListener(TerminalRegister terminalRegister, IConfiguration configuration, ILogger<TerminalListener> logger)
    {
        _terminalRegister = terminalRegister;
        _logger = logger;
        _port = configuration.GetValue<int>("OPT:TERMINALPORT");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Any, _port);
        listener.Start();
        _logger.LogInformation("Listening for terminals on port {}", _port);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _ = ServeAsync(await listener.AcceptTcpClientAsync(stoppingToken), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The service is stopping.
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        TerminalConnection? connection = null;
        try
        {
            var reader = new StreamReader(client.GetStream());
            var terminalId = await reader.ReadLineAsync(ct) is { } line ? (string?) JObject.Parse(line)["terminalId"] : null;
            if (terminalId == null)
            {
                _logger.LogWarning("A terminal connected without naming itself");
                return;
            }

            _logger.LogInformation("Terminal {} connected", terminalId);
            connection = new TerminalConnection(terminalId, client, reader);
            await _terminalRegister.AddWaitingTerminal(connection);
            await connection.ReceiveStatusAsync(ct);
        }
        catch (Exception e) when (e is IOException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            _logger.LogInformation("Terminal connection ended: {}", e.Message);
        }
        finally
        {
            // A newer connection of the same terminal stays registered.
            if (connection != null && await _terminalRegister.GetTerminalAsync(connection.TerminalId) == connection)
            {
                await _terminalRegister.RemoveTerminalAsync(connection.TerminalId);
            }

            _logger.LogInformation("Terminal {} disconnected", connection?.TerminalId);
            client.Dispose();
        }
    }
}
