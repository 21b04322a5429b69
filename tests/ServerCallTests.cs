using Core;
using Core.Common;
using Core.Core;
using Core.Database;
using Core.Database.Model;
using Flurl.Http;
using Flurl.Http.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Ralvirix.Core.Database;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RalvirixCore.Tests;

/// <summary>
/// The package manager and the server client, as Startup registers them, against the server stand-in.
/// </summary>
public class ServerCallTests
{
    [Fact]
    public async Task PortFollowsServicesIniOrDefaultsTo8090AndLogLevelFollowsTheServer()
    {
        await using var standIns = await StandIns.StartAsync(logLevel: "Critical");
        await using var provider = TestServices.Build(standIns.Settings);
        var packageManager = provider.GetRequiredService<PackageManager>();

        await packageManager.SetPackageAsync(standIns.NewPackage(5999));
        Assert.Equal($"http://127.0.0.1:{standIns.ServerPort}/", (await packageManager.GetPackageAsync()).FennoNoUrl);
        Assert.True(LoggerManager.Global.IsFatalEnabled);
        Assert.False(LoggerManager.Global.IsErrorEnabled);

        await standIns.ServerAdminAsync("loglevel/Trace");
        await packageManager.InitAsync();
        Assert.True(LoggerManager.Global.IsTraceEnabled);

        // The port is rewritten and the URL's path kept.
        File.Delete(Path.Combine(standIns.Folder, ServicesIniFileHandler.FileName));
        var package = standIns.NewPackage(5999);
        package.FennoNoUrl += "fennono/";
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // With no ini file the port falls back to 8090, which the test expects not to answer
        // within two seconds. The stored package still shows the rewritten URL, so it is saved
        // before that wait.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => packageManager.SetPackageAsync(package, cancel.Token));
        using var dbContext = await provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync();
        Assert.Equal("http://127.0.0.1:8090/fennono/", (await dbContext.Context.Packages.SingleAsync()).FennoNoUrl);
    }

    [Fact]
    public async Task TokenIsReusedWhileValidAndRenewedOtherwise()
    {
        await using var standIns = await StandIns.StartAsync();
        await using var shortLived = await StandIns.StartAsync(tokenLifetime: 120);
        await using var provider = TestServices.Build(standIns.Settings);
        FennoNoService NewService(Package package) => new(provider.GetRequiredService<IFlurlClientFactory>(),
            NullLogger<FennoNoService>.Instance) { Package = package };

        var service = NewService(standIns.NewPackage(standIns.ServerPort));
        Assert.Equal(await service.GetToken(default), await service.GetToken(default));

        // Another server is not sent the token of the package before.
        service.Package = shortLived.NewPackage(shortLived.ServerPort);
        await service.GetServerConfigAsync();

        // A token with less than five minutes left is not used again.
        service = NewService(shortLived.NewPackage(shortLived.ServerPort));
        // Tokens from this server live 120 seconds, which is under five minutes, so each call
        // fetches a new one.
        Assert.NotEqual(await service.GetToken(default), await service.GetToken(default));

        service = NewService(new() { FennoNoUrl = $"http://127.0.0.1:{standIns.ServerPort}/", ClientId = "ralvirix", Secret = "wrong" });
        var refused = await Assert.ThrowsAsync<FlurlHttpException>(() => service.GetToken(default));
        Assert.Equal(401, (int?) refused.Call.HttpStatus);
    }

    [Fact]
    public async Task ThemesSpritesScansAndJobReleasesReachTheServer()
    {
        await using var standIns = await StandIns.StartAsync();
        var theme = Directory.CreateDirectory(Path.Combine(standIns.Folder, "themes", "dark")).FullName;
        await File.WriteAllTextAsync(Path.Combine(theme, "terminal.json"), "{\"name\":\"Dark\",\"sprite\":\"sprite.png\"}");
        await new Image<Rgba32>(3, 2).SaveAsPngAsync(Path.Combine(theme, "sprite.png"));
        await using var provider = TestServices.Build(standIns.Settings);
        var service = provider.GetRequiredService<FennoNoService>();
        service.Package = standIns.NewPackage(standIns.ServerPort);

        Assert.Equal("Dark", (string?) (await service.GetThemeAsync("dark"))!.Values["name"]);
        Assert.Equal(3, (await service.GetSpriteAsync("dark", "sprite.png"))!.Width);
        await Assert.ThrowsAsync<FlurlHttpException>(() => service.GetThemeAsync("light"));
        Assert.True((await service.SubmitScanAsync("scan-1", new { pages = 2 }))!.IsSuccessStatusCode);
        await service.PrintJobsAsync("t-1", 7, 3, new List<int> { 11, 12 }, default);
        await service.CancelJobs("t-1");
    }

    [Fact]
    public async Task MaintenanceRunsGfixWithItsArguments()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var gfix = Path.Combine(folder, "gfix");
        // The script appends each argument in brackets to calls, so the assertion sees where each
        // argument ends. "pass word" must arrive as one argument, not two.
        await File.WriteAllTextAsync(gfix, $"#!/bin/sh\nfor a in \"$@\"; do echo \"[$a]\"; done >> {folder}/calls\n");
        File.SetUnixFileMode(gfix, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var maintenance = new DatabaseMaintenance(null!, new DatabaseServerInfoProvider
        {
            DatabaseServerPath = folder,
            DatabaseSettings = new DatabaseSettings { DbUser = "SYSDBA", DbPwd = "pass word", DbName = "/data/ralvirix.fdb" }
        });

        await maintenance.DisableAutomaticSweepingAsync();
        await maintenance.ForceGarbageCollectionAsync();

        // The first call's arguments end at the database path, and the second call's start with
        // -sweep.
        Assert.Equal("[-h][0][-user][SYSDBA][-pa][pass word][/data/ralvirix.fdb][-sweep][-user][SYSDBA][-pa][pass word][/data/ralvirix.fdb]",
            string.Concat(File.ReadAllLines(Path.Combine(folder, "calls"))));
    }
}
