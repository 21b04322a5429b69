/*
 * Builds the program's service provider the way Startup configures it, and creates the schema
 * before returning it. The database is a file of its own unless the settings name one. NewElraNo
 * supplies terminal rows with fixed values that the tests compare against. ConnectAsync pairs a
 * TerminalConnection with the TCP client at its other end. Parallel test runs are turned off for
 * the whole assembly, since the tests share process-wide state such as PATH and
 * PathManager.PathToFennonoData.
 */
using System.Net;
using System.Net.Sockets;
using Core.Core;
using Core.Database;
using Core.Database.Model;
using Core.Network.TerminalConnection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ralvirix.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvirixCore.Tests;

/// <summary>
/// The program's services as Startup registers them, on a database of their own.
/// </summary>
public static class TestServices
{
    public static ServiceProvider Build(IDictionary<string, string?>? settings = null)
    {
        // Later sources win, so a DB:DbName in the settings replaces the fresh temporary file.
        // StandIns sets one, so every provider built from its settings shares the service's
        // database.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DB:DbName"] = Path.Combine(Path.GetTempPath(), $"ralvirix-test-{Guid.NewGuid():N}.fdb")
            })
            .AddInMemoryCollection(settings ?? new Dictionary<string, string?>())
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        // Logging and IConfiguration are registered before Startup adds its own services.
        services.AddSingleton<IConfiguration>(configuration);
        new Startup(configuration).ConfigureServices(services);
        var provider = services.BuildServiceProvider();

        // The schema is created synchronously before the provider is handed out. The caller owns
        // the provider and disposes it.
        using var dbContext = provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync().Result;
        dbContext.Context.Database.EnsureCreated();
        return provider;
    }

    /// <summary>
    /// The quote in AdminPassword lets tests check that it is stored and read back unchanged.
    /// </summary>
    public static ElraNo NewElraNo(string id, string address, Dictionary<string, string>? vendorParams = null) => new()
    {
        Id = id,
        TerminalModel = new TerminalModel
        {
            PrinterAddress = address,
            AdminUsername = "admin",
            AdminPassword = "pa\"ss",
            IdleTimeout = 90,
            VendorSpecificParams = vendorParams ?? new Dictionary<string, string>(),
            Smtp = new TerminalSmtpConfiguration { Address = "smtp.local", Port = 25, Security = "none" },
            SnmpProfile = new TerminalSnmpProfileConfiguration { Version = 2, CommunityRead = "public" }
        }
    };

    /// <summary>
    /// A terminal's connection to the service, made over loopback; the other end is returned beside it.
    /// </summary>
    public static async Task<(TerminalConnection Connection, TcpClient Terminal)> ConnectAsync(string terminalId)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var terminal = new TcpClient();
        await terminal.ConnectAsync(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
        var client = await listener.AcceptTcpClientAsync();
        // Stopping the listener after the accept leaves the accepted connection open.
        listener.Stop();
        // The service side wraps the accepted socket and its reader. The returned TcpClient is the
        // terminal side, which a test writes to and reads from.
        return (new TerminalConnection(terminalId, client, new StreamReader(client.GetStream())), terminal);
    }
}
