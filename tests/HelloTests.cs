using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Core.Core;
using Core.Database;
using Core.Network.Model;
using ElraNoTerminal;
using Flurl.Http.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace RalvirixCore.Tests;

/// <summary>
/// Hello and heartbeat through the hosted services that Startup registers, against the server
/// stand-in. Terminals connect to the terminal listener, except in the timed-out-hello,
/// failed-heartbeat and invalid-configuration tests, which hand the connection to the register
/// themselves.
/// </summary>
public class HelloTests
{
    private static async Task<ServiceProvider> StartAsync(StandIns standIns, params string[] terminals)
    {
        var provider = TestServices.Build(standIns.Settings);
        await provider.GetRequiredService<PackageManager>().SetPackageAsync(standIns.NewPackage(standIns.ServerPort));
        using (var dbContext = await provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync())
        {
            dbContext.Context.AddRange(terminals.Select((id, i) => TestServices.NewElraNo(id, $"127.0.0.4{i}")));
            await dbContext.Context.SaveChangesAsync();
        }

        foreach (var hostedService in provider.GetServices<IHostedService>())
        {
            await hostedService.StartAsync(default);
        }

        // The loops subscribe to the register's events once they run; a change made before that goes unseen.
        var register = provider.GetRequiredService<TerminalRegister>();
        // A field-like event keeps its handlers in a private field of the same name, which stays
        // null until something subscribes, so a non-null value shows a loop has attached.
        await StandIns.EventuallyAsync(() => new[] { "WaitingTerminalsChanges", "ActiveTerminalsStatusChanges" }.All(name =>
            typeof(TerminalRegister).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(register) != null), "the hello and heartbeat loops");
        return provider;
    }

    private static async Task StopAsync(ServiceProvider provider)
    {
        // The hosted services are stopped before the provider is disposed, so their loops end
        // before the services they use go away.
        foreach (var hostedService in provider.GetServices<IHostedService>())
        {
            await hostedService.StopAsync(default);
        }

        await provider.DisposeAsync();
    }

    [Fact]
    public async Task ConnectedTerminalIsAnnouncedMadeActiveAndItsStatusSentInAHeartbeat()
    {
        await using var standIns = await StandIns.StartAsync();
        var provider = await StartAsync(standIns, "t-1");
        var register = provider.GetRequiredService<TerminalRegister>();
        // The pipe plays the device's typed input: lines written to input reach the Device through
        // the client end, and disposing the server end ends that reader.
        using var typed = new AnonymousPipeServerStream(PipeDirection.Out);
        var input = new StreamWriter(typed) { AutoFlush = true };
        var device = new Device(standIns.DeviceWriter, "4.2.0", "2026-11-30");
        var connected = device.ConnectAsync(int.Parse(standIns.Settings["OPT:TERMINALPORT"]!), "t-1",
            new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, typed.ClientSafePipeHandle)), default);

        // Counts the status lines in everything the device printed. Split yields one more piece
        // than there are matches, hence the minus one.
        int Reports() => standIns.DeviceOutput.ToString().Split("connection status {\"hello\":0,\"heartbeat\":0}").Length - 1;

        // Told by the hello, then by the heartbeat that its activation starts.
        await StandIns.EventuallyAsync(() => Reports() == 2, "the hello and the first heartbeat");
        Assert.True(register.IsTerminalActive("t-1"));

        // A status change typed on the device is expected to bring a third report and to leave the
        // new idle, user and job values in the register.
        await input.WriteLineAsync("{\"idle\":false,\"userId\":7,\"jobs\":2}");
        await StandIns.EventuallyAsync(() => Reports() == 3, "the heartbeat of the new status");
        var status = (await register.GetTerminalAsync("t-1"))!.TerminalStatus;
        Assert.Equal((false, 7, 2), (status.Idle, status.UserId, status.Jobs));

        // Ending the typed input ends the device's connection, after which the service is expected
        // to drop the terminal from the register.
        typed.Dispose();
        await connected;
        await StandIns.EventuallyAsync(() => register.GetTerminalAsync("t-1").Result == null, "the closed connection removed");
        await StopAsync(provider);
    }

    [Fact]
    public async Task UnknownTerminalIsDisconnectedAndAStoredOneIsStillAnnounced()
    {
        await using var standIns = await StandIns.StartAsync();
        var provider = await StartAsync(standIns, "t-1");
        var port = int.Parse(standIns.Settings["OPT:TERMINALPORT"]!);
        // One 20-second budget covers both connections, so a connection the service never answers
        // fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // Connects as a terminal, sends its id as one JSON line and returns the first line that
        // comes back, or null when the service closes without writing.
        async Task<string?> ConnectAndReadAsync(string terminalId)
        {
            using var terminal = new TcpClient();
            await terminal.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            var stream = terminal.GetStream();
            await stream.WriteAsync(Encoding.UTF8.GetBytes($"{{\"terminalId\":\"{terminalId}\"}}\n"), timeout.Token);
            return await new StreamReader(stream).ReadLineAsync(timeout.Token);
        }

        // t-77 is not in the database, so it is expected to be disconnected with nothing written,
        // while the stored t-1 gets its status line.
        Assert.Null(await ConnectAndReadAsync("t-77"));
        Assert.Equal("{\"hello\":0,\"heartbeat\":0}", await ConnectAndReadAsync("t-1"));
        await StopAsync(provider);
    }

    [Fact]
    public async Task HelloThatTimesOutIsSentAgain()
    {
        await using var standIns = await StandIns.StartAsync();
        var provider = await StartAsync(standIns, "t-1");
        var settings = provider.GetRequiredService<IFlurlClientFactory>().Get($"http://127.0.0.1:{standIns.ServerPort}/").Settings;
        var timeout = settings.Timeout;
        // The first hello times out; the next, five seconds on, gets through.
        settings.Timeout = TimeSpan.FromTicks(1);
        var (connection, terminal) = await TestServices.ConnectAsync("t-1");
        await provider.GetRequiredService<TerminalRegister>().AddWaitingTerminal(connection);

        // Two seconds lets the first hello fail at the one-tick timeout, and the timeout is
        // restored before the next attempt.
        await Task.Delay(2000);
        settings.Timeout = timeout;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        Assert.Equal("{\"hello\":0,\"heartbeat\":0}", await new StreamReader(terminal.GetStream()).ReadLineAsync(wait.Token));
        await StopAsync(provider);
    }

    [Fact]
    public async Task FailedHeartbeatPutsTheTerminalBackForANewHello()
    {
        await using var standIns = await StandIns.StartAsync();
        var provider = await StartAsync(standIns, "t-1", "t-2");
        var register = provider.GetRequiredService<TerminalRegister>();

        // A connection closed before its heartbeat status is told does not end the heartbeats.
        var (closed, _) = await TestServices.ConnectAsync("t-2");
        await closed.CloseAsync();
        await register.AddActiveTerminal(closed);
        await StandIns.EventuallyAsync(() => closed.ConnectionStatus.Hello == HelloResultResult.Success, "the closed terminal's new hello");

        var (connection, terminal) = await TestServices.ConnectAsync("t-1");
        var reader = new StreamReader(terminal.GetStream());

        // Active without a hello, so the server does not know it.
        await register.AddActiveTerminal(connection);

        // The terminal is expected to get two status lines in turn, one after its failed heartbeat
        // and one after the new hello, and then to be active again.
        Assert.Equal("{\"hello\":2,\"heartbeat\":1}", await reader.ReadLineAsync());
        Assert.Equal("{\"hello\":0,\"heartbeat\":0}", await reader.ReadLineAsync());
        await StandIns.EventuallyAsync(() => register.IsTerminalActive("t-1"), "the terminal active again");
        await StopAsync(provider);
    }

    [Fact]
    public async Task InvalidConfigurationDeletesTheTerminalAndClosesItsConnection()
    {
        await using var standIns = await StandIns.StartAsync();
        standIns.Settings["Terminal:Brand"] = "Other";
        standIns.StartDevice("127.0.0.40");
        var provider = await StartAsync(standIns, "t-1");
        var (connection, terminal) = await TestServices.ConnectAsync("t-1");

        await provider.GetRequiredService<TerminalRegister>().AddWaitingTerminal(connection);

        var reader = new StreamReader(terminal.GetStream());
        Assert.Equal("{\"hello\":1,\"heartbeat\":0}", await reader.ReadLineAsync());
        // After the one status line the stream ends, showing the service closed the connection.
        Assert.Null(await reader.ReadLineAsync());
        using var scope = provider.CreateScope();
        Assert.Null(await scope.ServiceProvider.GetRequiredService<ITerminalManager>().FindAsync("t-1"));
        await standIns.DeviceReceivedAsync("installer {\"action\":\"-r\"");
        await StopAsync(provider);
    }
}
