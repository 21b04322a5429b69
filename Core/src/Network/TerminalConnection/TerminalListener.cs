using System.Net;
using System.Net.Sockets;
using Core.Core;
using Core.Database.Model;
using Core.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Network.TerminalConnection;

/// <summary>
/// Accepts the terminals' own connections on OPT:TERMINALPORT. A terminal's first line names it
/// ({"terminalId": ID}) and, when that terminal is stored, puts its connection on the register's
/// waiting list; any other connection is closed. Each later line is its status. When the terminal
/// closes the connection it leaves the register.
/// </summary>
public class TerminalListener : BackgroundService
{
    private readonly TerminalRegister _terminalRegister;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TerminalListener> _logger;
    private readonly int _port;
    private readonly TcpListener _listener;

    public TerminalListener(TerminalRegister terminalRegister, IServiceScopeFactory scopeFactory, IConfiguration configuration, ILogger<TerminalListener> logger)
    {
        _terminalRegister = terminalRegister;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _port = configuration.GetValue<int>("OPT:TERMINALPORT");
        _listener = new TcpListener(IPAddress.Any, _port);
    }

    // The port is open once the service has started; ExecuteAsync runs in the background.
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _listener.Start();
        _logger.LogInformation("Listening for terminals on port {}", _port);
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(stoppingToken), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The service is stopping.
        }
        finally
        {
            _listener.Stop();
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

            // HelloService announces each waiting terminal from storage.
            if (await Fire.Wait<Terminal?>(_scopeFactory, (ITerminalManager terminalManager) => terminalManager.FindAsync(terminalId, ct)) == null)
            {
                _logger.LogWarning("Terminal {} is not stored; its connection is closed", terminalId);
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
