/*
 * Drives the whole service over HTTP the way Program starts it, with StandIns supplying the
 * server, the install folder and the terminal devices. Each test starts its own StandIns and then
 * starts the service with StandIns.StartServiceAsync. Results are checked in the shared database,
 * in the text the devices print, or in the process-wide LoggerManager.Global level.
 * StoreTerminalAsync puts terminals straight into the database, so the service only meets them
 * when it walks its stored terminals.
 */
using System.Net;
using Core.Common;
using Core.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace RalvirixCore.Tests;

/// <summary>
/// The service started as Program starts it, against the server and terminal stand-ins.
/// </summary>
public class ServiceTests
{
    private const string PackageJson = "{\"fennoNoUrl\":\"http://127.0.0.1:8090/\",\"clientId\":\"ralvirix\",\"secret\":\"s3cret\",\"scope\":\"package\"}";

    /// <summary>
    /// Writes the terminal row through a short-lived provider whose DB:DbName comes from the
    /// StandIns settings, so the row lands in the same database file the service uses. The provider
    /// is disposed once the row is saved.
    /// </summary>
    private static async Task StoreTerminalAsync(StandIns standIns, string id, string address)
    {
        await using var provider = TestServices.Build(standIns.Settings);
        using var dbContext = await provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync();
        dbContext.Context.Add(TestServices.NewElraNo(id, address));
        await dbContext.Context.SaveChangesAsync();
    }

    [Fact]
    public async Task InstalledPackageFollowsTheServerAndItsMessages()
    {
        // The server is started at Warning, and the service's logger level is checked against it
        // further down.
        await using var standIns = await StandIns.StartAsync(logLevel: "Warning");
        await standIns.StartServiceAsync();
        await StoreTerminalAsync(standIns, "t-1", "127.0.0.21");
        standIns.StartDevice("127.0.0.21");

        // The body names port 8090, while services.ini in the install folder points at the
        // StandIns server port.
        var response = await standIns.ServiceAsync(HttpMethod.Post, "Package", PackageJson);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await using (var provider = TestServices.Build(standIns.Settings))
        {
            using var dbContext = await provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync();
            var package = await dbContext.Context.Packages.SingleAsync();
            // The stored URL carries the server port from services.ini, not the 8090 that was
            // posted, so the installed package follows the configured server.
            Assert.Equal($"http://127.0.0.1:{standIns.ServerPort}/", package.FennoNoUrl);
        }

        // The service's global logger has taken the Warning level that the server was started
        // with.
        Assert.True(LoggerManager.Global.IsWarnEnabled);
        Assert.False(LoggerManager.Global.IsInfoEnabled);

        // The websocket subscriptions are made in the background once the package is installed.
        await StandIns.EventuallyAsync(() =>
        {
            // The license is posted again on every poll because the subscription may not exist
            // yet, and a post made before it may be missed.
            standIns.ServerAdminAsync("license", "{\"seats\":5}").Wait();
            return standIns.DeviceOutput.ToString().Contains("license {\"seats\":5}");
        }, "the license sent to the terminal");

        // The server's new level should reach the service through its subscription, which the last
        // wait checks.
        await standIns.ServerAdminAsync("loglevel/Debug");
        await standIns.DeviceReceivedAsync("packageInfo {\"terminalId\":\"t-1\"");
        Assert.Contains("BEGIN CERTIFICATE", standIns.DeviceOutput.ToString());
        await StandIns.EventuallyAsync(() => LoggerManager.Global.IsDebugEnabled, "the new log level");
    }

    [Fact]
    public async Task UpdatedPackageResetsEveryStoredTerminal()
    {
        await using var standIns = await StandIns.StartAsync();
        await standIns.StartServiceAsync();
        await StoreTerminalAsync(standIns, "t-1", "127.0.0.22");
        await StoreTerminalAsync(standIns, "t-2", "127.0.0.23");
        standIns.StartDevice("127.0.0.22");
        standIns.StartDevice("127.0.0.23");

        Assert.Equal(HttpStatusCode.OK, (await standIns.ServiceAsync(HttpMethod.Put, "Package", PackageJson)).StatusCode);

        await standIns.DeviceReceivedAsync("packageInfo {\"terminalId\":\"t-1\"");
        await standIns.DeviceReceivedAsync("packageInfo {\"terminalId\":\"t-2\"");
        await standIns.DeviceReceivedAsync("reconfigure {\"printerAddress\":\"127.0.0.23\"");
    }

    [Fact]
    public async Task MaintenanceAnswersAndShutdownDeletesTheDatabase()
    {
        await using var standIns = await StandIns.StartAsync();
        await standIns.StartServiceAsync();
        // The database file exists as soon as the service has started.
        Assert.True(File.Exists(standIns.Settings["DB:DbName"]));

        Assert.Equal(HttpStatusCode.OK, (await standIns.ServiceAsync(HttpMethod.Post, "Package/maintenance")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await standIns.ServiceAsync(HttpMethod.Post, "Package/shutdown")).StatusCode);

        // Shutdown removes the database file named by DB:DbName.
        Assert.False(File.Exists(standIns.Settings["DB:DbName"]));
    }

    [Fact]
    public async Task RegistrationFollowsStartPauseContinueAndStop()
    {
        await using var standIns = await StandIns.StartAsync();
        // Settings are only read when StartServiceAsync builds the configuration, so this change
        // must come before the service starts.
        standIns.Settings["OPT:DEBUG"] = "false";
        // The registration file sits in the install folder, and the test expects the service's own
        // port inside it.
        var registration = Path.Combine(standIns.Folder, "bin", "services", "package.ralvirix.12.http.json");

        var service = await standIns.StartServiceAsync();
        Assert.Contains($"\"port\":{standIns.Settings["OPT:PORT"]}", File.ReadAllText(registration));
        // Pause removes the registration file and continue writes it again. Stop removes it for
        // good and completes AwaitStop.
        service.OnPause();
        Assert.False(File.Exists(registration));
        service.OnContinue();
        Assert.True(File.Exists(registration));
        service.OnStop();
        Assert.False(File.Exists(registration));
        Assert.True(service.AwaitStop().IsCompleted);
    }

    [Fact]
    public async Task StoredPackageIsLoadedAtTheStart()
    {
        await using var standIns = await StandIns.StartAsync(logLevel: "Error");
        await using (var provider = TestServices.Build(standIns.Settings))
        {
            using var dbContext = await provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync();
            // The package is stored before the service starts and points at the server port, so
            // the start has to read it from the database.
            dbContext.Context.Add(standIns.NewPackage(standIns.ServerPort));
            await dbContext.Context.SaveChangesAsync();
        }

        await standIns.StartServiceAsync();

        // Only the Error level is enabled, which matches the level the server was started with.
        Assert.True(LoggerManager.Global.IsErrorEnabled);
        Assert.False(LoggerManager.Global.IsWarnEnabled);
    }
}
