/*
 * Sets up everything a test needs outside the service: a FennoNo server on a free loopback port, a
 * temporary install folder whose services.ini points at that server, terminal devices that print
 * into one shared buffer, and the service instances a test starts. StartAsync must come first. It
 * also puts stubs/bin on PATH and sets PathManager.PathToFennonoData, and both are process-wide.
 * Settings is the configuration overlay read by StartServiceAsync and by TestServices.Build.
 * DisposeAsync stops the services before the devices and the server.
 */
using System.Net;
using System.Net.Sockets;
using Core.Common;
using Core.Database.Model;
using ElraNoTerminal;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Ralvirix.Core;
using Options = Core.Application.Options;

namespace RalvirixCore.Tests;

/// <summary>
/// The server stand-in on a port of its own, an install folder (services.ini pointing at it,
/// bin/cli.bat, the database) and terminal stand-ins; stubs/bin is put on PATH.
/// </summary>
public sealed class StandIns : IAsyncDisposable
{
    /// <summary>
    /// Found once per process by walking up from the test binaries.
    /// </summary>
    private static readonly string RepositoryRoot = FindRepositoryRoot();
    private readonly WebApplication _server;
    /// <summary>
    /// Parent of every device's token, so cancelling it at dispose stops all devices at once.
    /// </summary>
    private readonly CancellationTokenSource _devices = new();
    /// <summary>
    /// Every service started here, so that DisposeAsync can stop and dispose them.
    /// </summary>
    private readonly List<RalvirixService> _services = new();

    private StandIns(string folder, int serverPort, WebApplication server)
    {
        Folder = folder;
        ServerPort = serverPort;
        _server = server;
        DeviceWriter = TextWriter.Synchronized(DeviceOutput);
    }

    public string Folder { get; }
    public int ServerPort { get; }
    public StringWriter DeviceOutput { get; } = new();

    /// <summary>
    /// The one writer that every device stand-in of a test prints through, so that devices printing at once lose nothing.
    /// </summary>
    public TextWriter DeviceWriter { get; }
    public HttpClient Http { get; } = new();

    /// <summary>
    /// Two free ports are picked, one for the service API and one for the terminal listener. DEBUG
    /// starts as true, and a test may change any entry before it starts the service.
    /// </summary>
    public Dictionary<string, string?> Settings { get; } = new()
    {
        ["OPT:PORT"] = FreePort().ToString(),
        ["OPT:TERMINALPORT"] = FreePort().ToString(),
        ["OPT:DEBUG"] = "true"
    };

    public static async Task<StandIns> StartAsync(string logLevel = "Info", int tokenLifetime = 3600)
    {
        var path = Environment.GetEnvironmentVariable("PATH")!;
        var stubsBin = Path.Combine(RepositoryRoot, "stubs", "bin");
        // The check keeps PATH from growing when several tests each call StartAsync in the same
        // process.
        if (!path.StartsWith(stubsBin))
        {
            Environment.SetEnvironmentVariable("PATH", stubsBin + Path.PathSeparator + path);
        }

        var folder = Directory.CreateTempSubdirectory("ralvirix-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        File.Copy(Path.Combine(RepositoryRoot, "stubs", "platform", "bin", "cli.bat"), Path.Combine(folder, "bin", "cli.bat"));
        var serverPort = FreePort();
        // The template's port 5070 is replaced with the server's port so that the service reaches
        // this server.
        File.WriteAllText(Path.Combine(folder, "services.ini"), File.ReadAllText(
            Path.Combine(RepositoryRoot, "stubs", "platform", "services.ini")).Replace("5070", serverPort.ToString()));
        // The value is static and process-wide, so each StartAsync points it at the newest folder.
        PathManager.PathToFennonoData = folder;

        var server = FennoNoServer.Server.Build(new[]
        {
            "--urls", $"http://127.0.0.1:{serverPort}", "--ClientId", "ralvirix", "--Secret", "s3cret", "--Brand", "Ralvirix",
            "--Themes", Path.Combine(folder, "themes"), "--LogLevel", logLevel, "--TokenLifetime", tokenLifetime.ToString()
        });
        await server.StartAsync();
        var standIns = new StandIns(folder, serverPort, server);
        // ROOT and DB:DbName are added here. Any provider built from Settings afterwards shares
        // this database file.
        standIns.Settings["OPT:ROOT"] = folder;
        standIns.Settings["DB:DbName"] = Path.Combine(folder, "ralvirix.fdb");
        return standIns;
    }

    public Package NewPackage(int port = 8090) => new()
    {
        FennoNoUrl = $"http://127.0.0.1:{port}/", ClientId = "ralvirix", Secret = "s3cret", Scope = "package"
    };

    /// <summary>
    /// A terminal stand-in listening at this loopback address until the stand-ins are disposed.
    /// </summary>
    public CancellationTokenSource StartDevice(string address)
    {
        // The source is linked to _devices, so either the returned source or disposal stops the
        // listener. A test cancels the returned source to make one device unreachable.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(_devices.Token);
        // The listen task is not awaited, so the device runs until its token is cancelled. The
        // version passed here is what the tests later read back as the firmware version.
        _ = new Device(DeviceWriter, "4.2.0", "2026-11-30").ListenAsync(IPAddress.Parse(address), stop.Token);
        return stop;
    }

    /// <summary>
    /// The service as Program starts it, with these settings.
    /// </summary>
    public async Task<RalvirixService> StartServiceAsync()
    {
        // Settings are added after appsettings.json, so their values win. The OPT section is bound
        // to Options.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(Settings)
            .Build();
        var service = new RalvirixService(configuration, configuration.GetSection("OPT").Get<Options>()!);
        // A start that returns false fails the test at once.
        Assert.True(await service.StartAsync());
        _services.Add(service);
        return service;
    }

    public Task<HttpResponseMessage> ServerAdminAsync(string path, string json = "{}")
        => Http.PostAsync($"http://127.0.0.1:{ServerPort}/admin/{path}", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

    public Task<HttpResponseMessage> ServiceAsync(HttpMethod method, string path, string? json = null)
        => Http.SendAsync(new HttpRequestMessage(method, $"http://127.0.0.1:{Settings["OPT:PORT"]}/api/v2/{path}")
        {
            Content = json == null ? null : new StringContent(json, System.Text.Encoding.UTF8, "application/json")
        });

    public static async Task EventuallyAsync(Func<bool> condition, string what, int seconds = 20)
    {
        // The condition is checked before each 100 ms delay, so a condition that is already true
        // returns at once. With seconds at 20, the assert fails when waited reaches 20000, which
        // is after 200 delays.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < seconds * 1000, $"Timed out waiting for {what}");
            await Task.Delay(100);
        }
    }

    public Task DeviceReceivedAsync(string text) => EventuallyAsync(() => DeviceOutput.ToString().Contains(text), text);

    public async ValueTask DisposeAsync()
    {
        foreach (var service in _services)
        {
            // A test may already have stopped its service, as the registration test does, so
            // OnStop is only called while AwaitStop is still pending.
            if (!service.AwaitStop().IsCompleted)
            {
                service.OnStop();
            }

            service.Dispose();
        }

        // Devices and the server are stopped only after every service has been stopped and
        // disposed.
        await _devices.CancelAsync();
        await _server.StopAsync();
        await _server.DisposeAsync();
        Http.Dispose();
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, which is read and then released so
        // that a later listener can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Tests must run from a folder below the one that holds RalvirixCore.sln.
        while (!File.Exists(Path.Combine(directory.FullName, "RalvirixCore.sln")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }
}
