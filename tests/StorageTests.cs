/*
 * Checks that an ElraNo terminal written straight to the database comes back through
 * ITerminalManager with every value intact. It also checks that deleting the terminal runs the
 * uninstaller on its device. The row is saved with a provider built from the StandIns settings and
 * read back through a scoped ITerminalManager from the same provider.
 */
using Core.Core;
using Core.Database;
using Microsoft.Extensions.DependencyInjection;
using Ralvirix.Core;

namespace RalvirixCore.Tests;

public class StorageTests
{
    [Fact]
    public async Task StoredElraNoIsFoundWithItsValuesAndDeletedWithTheUninstaller()
    {
        await using var standIns = await StandIns.StartAsync();
        standIns.StartDevice("127.0.0.9");
        await using var provider = TestServices.Build(standIns.Settings);
        // The vendor strings are mapped when the terminal is loaded: installType 2 becomes
        // InstallationType.Configuration, and customOptions becomes the matching flag.
        var terminal = TestServices.NewElraNo("t-1", "127.0.0.9", new() { ["installType"] = "2", ["customOptions"] = "EnableJavaInstallerDevMode" });
        terminal.Capabilities = new() { FwVersion = "7.1", BuildDate = "2026-01-02" };
        using (var dbContext = await provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync())
        {
            dbContext.Context.Add(terminal);
            await dbContext.Context.SaveChangesAsync();
        }

        // ITerminalManager is resolved from a scope, not from the root provider.
        using var scope = provider.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<ITerminalManager>();
        var found = Assert.IsType<ElraNo>(await manager.FindAsync("t-1"));

        Assert.Equal("127.0.0.9", found.TerminalModel.PrinterAddress);
        Assert.Equal(90, found.TerminalModel.IdleTimeout);
        Assert.Equal("pa\"ss", found.TerminalModel.AdminPassword);
        Assert.Equal(InstallationType.Configuration, found.InstallationType);
        Assert.Equal(CustomOptions.EnableJavaInstallerDevMode, found.CustomOptions);
        Assert.Equal(terminal.TerminalModel.Smtp, found.TerminalModel.Smtp);
        Assert.Equal(terminal.TerminalModel.SnmpProfile, found.TerminalModel.SnmpProfile);
        Assert.Equal("7.1", found.Capabilities!.FwVersion);
        Assert.Equal("2026-01-02", found.Capabilities.BuildDate);

        await manager.DeleteAsync("t-1", CancellationToken.None);
        Assert.Null(await manager.FindAsync("t-1"));
        await standIns.DeviceReceivedAsync("installer {\"action\":\"-r\",\"file\":\"ralvirix-ssdk.zip\"}");
    }
}
