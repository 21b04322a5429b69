/*
 * Exercises ElraNoManager and JobManager against running devices, with a stored package that
 * points at the StandIns server. Each test builds its provider with BuildWithPackageAsync, opens
 * one scope and casts the scoped ITerminalManager to ElraNoManager. Results are read from the
 * stored terminals and from the text each device prints into DeviceOutput, which Count tallies.
 * One test reaches the private EvaluateExitCode through reflection to check the installer's exit
 * code messages.
 */
using System.Reflection;
using Core;
using Core.Controllers.DTOs;
using Core.Core;
using Core.Database;
using Core.Database.Model;
using Core.Network.Model;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Ralvirix.Core;

namespace RalvirixCore.Tests;

/// <summary>
/// Terminals created and driven through the services that Startup registers, against the
/// installer, device and server stand-ins.
/// </summary>
public class TerminalTests
{
    /// <summary>
    /// The package is stored before any terminal is created, and the tests then expect package info
    /// to arrive on each device.
    /// </summary>
    private static async Task<ServiceProvider> BuildWithPackageAsync(StandIns standIns)
    {
        var provider = TestServices.Build(standIns.Settings);
        await provider.GetRequiredService<PackageManager>().SetPackageAsync(standIns.NewPackage(standIns.ServerPort));
        return provider;
    }

    /// <summary>
    /// The cast fails the test if Startup registers another implementation.
    /// </summary>
    private static ElraNoManager Manager(IServiceScope scope) => (ElraNoManager) scope.ServiceProvider.GetRequiredService<ITerminalManager>();

    /// <summary>
    /// Splitting on the text gives one more piece than there are matches. For example, splitting "a
    /// b a" on "a" gives three pieces, so the count is 2.
    /// </summary>
    private static int Count(StandIns standIns, string text) => standIns.DeviceOutput.ToString().Split(text).Length - 1;

    /// <summary>
    /// Install type 0 runs the installer with -i and type 1 runs it with -fi. Type 2 runs no
    /// installer and only reads the capabilities.
    /// </summary>
    [Theory]
    [InlineData("0", "installer {\"action\":\"-i\"")]
    [InlineData("1", "installer {\"action\":\"-fi\"")]
    [InlineData("2", null)]
    public async Task CreateRunsTheInstallerOfItsTypeAndStoresTheTerminalInitialized(string installType, string? installerRun)
    {
        await using var standIns = await StandIns.StartAsync();
        standIns.StartDevice("127.0.0.31");
        await using var provider = await BuildWithPackageAsync(standIns);
        using var scope = provider.CreateScope();
        var model = TestServices.NewElraNo("t-1", "127.0.0.31", new() { ["installType"] = installType }).TerminalModel;

        var output = await Manager(scope).CreateOrUpdateAsync("t-1", model, default);

        // The firmware version is the one StartDevice gave to the device.
        Assert.Equal("4.2.0", output.Capabilities.FwVersion);
        var device = standIns.DeviceOutput.ToString();
        // Whether any installer ran must match the case, so type 2 fails if an installer line
        // appears.
        Assert.Equal(installerRun != null, device.Contains("installer "));
        Assert.Contains(installerRun ?? "capabilities", device);
        Assert.Contains("packageInfo {\"terminalId\":\"t-1\"", device);
        Assert.Contains("reconfigure {\"printerAddress\":\"127.0.0.31\"", device);
        var stored = await Manager(scope).FindAsync("t-1");
        Assert.Equal(TerminalState.Initialized, stored!.State);
        Assert.Equal("2026-11-30", stored.Capabilities!.BuildDate);
    }

    [Fact]
    public async Task UpdatedTerminalIsReconfiguredFoundByAddressAndReset()
    {
        await using var standIns = await StandIns.StartAsync();
        standIns.StartDevice("127.0.0.32");
        await using var provider = await BuildWithPackageAsync(standIns);
        using var scope = provider.CreateScope();
        var model = TestServices.NewElraNo("t-1", "127.0.0.32", new() { ["installType"] = "2" }).TerminalModel;
        await Manager(scope).CreateOrUpdateAsync("t-1", model, default);

        // Updating the same id a second time reconfigures the terminal without querying its
        // capabilities again.
        model.IdleTimeout = 30;
        await Manager(scope).CreateOrUpdateAsync("t-1", model, default);
        await Manager(scope).ResetAsync("t-1");

        // Capabilities are read once, by the create. Package info goes out on the create, the
        // update and the reset, which gives 3.
        Assert.Equal(1, Count(standIns, "capabilities"));
        Assert.Equal(3, Count(standIns, "packageInfo"));
        Assert.Contains("\"idleTimeout\":30", standIns.DeviceOutput.ToString());
        using (var dbContext = await provider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync())
        {
            // A stored name that no longer resolves does not end the search.
            dbContext.Context.Add(TestServices.NewElraNo("t-0", "retired-printer.invalid"));
            await dbContext.Context.SaveChangesAsync();
        }

        // The match returns the updated terminal, with the idle timeout of 30 from the second
        // call.
        Assert.Equal(30, (await Manager(scope).FindByAddressAsync("127.0.0.32", default))!.TerminalModel.IdleTimeout);
        // An address that no stored terminal uses gives null rather than an exception.
        Assert.Null(await Manager(scope).FindByAddressAsync("127.0.0.99", default));
    }

    [Fact]
    public async Task ResetAllAndLicenseUpdateReachEveryTerminal()
    {
        await using var standIns = await StandIns.StartAsync();
        await using var provider = await BuildWithPackageAsync(standIns);
        using var scope = provider.CreateScope();
        foreach (var (id, address) in new[] { ("t-1", "127.0.0.33"), ("t-2", "127.0.0.34") })
        {
            standIns.StartDevice(address);
            await Manager(scope).CreateOrUpdateAsync(id, TestServices.NewElraNo(id, address).TerminalModel, default);
        }

        await Manager(scope).ResetAllAsync(default);
        await Manager(scope).UpdateLicenseAsync(new License { Values = { ["seats"] = 9 } });

        // Each terminal gets package info twice, once from its create and once from ResetAllAsync.
        // The license goes once to each of the two devices.
        Assert.Equal(2, Count(standIns, "packageInfo {\"terminalId\":\"t-1\""));
        Assert.Equal(2, Count(standIns, "packageInfo {\"terminalId\":\"t-2\""));
        Assert.Equal(2, Count(standIns, "license {\"seats\":9}"));
    }

    [Fact]
    public async Task UnreachableDeviceFailsTheInstallAndAFailedSetupIsStored()
    {
        await using var standIns = await StandIns.StartAsync();
        await using var provider = await BuildWithPackageAsync(standIns);
        using var scope = provider.CreateScope();
        var model = TestServices.NewElraNo("t-1", "127.0.0.35").TerminalModel;

        var failure = await Assert.ThrowsAsync<InstallationException>(() => Manager(scope).CreateOrUpdateAsync("t-1", model, default));
        Assert.Equal("Device not reachable.", failure.Message);
        // The exception keeps the installer's log lines, which the test searches for the exit
        // code.
        Assert.Contains(failure.Log, line => line.Contains("Exit Code: 202"));
        // A failed install stores nothing.
        Assert.Null(await Manager(scope).FindAsync("t-1"));

        var device = standIns.StartDevice("127.0.0.35");
        await Manager(scope).CreateOrUpdateAsync("t-1", model, default);
        // Cancelling only this device's source makes the terminal unreachable again. The reset
        // then fails, and the failed state is written to the stored terminal.
        await device.CancelAsync();
        await Manager(scope).ResetAsync("t-1");
        Assert.Equal(TerminalState.InitializationFailed, (await Manager(scope).FindAsync("t-1"))!.State);
    }

    [Fact]
    public void InstallerExitCodesBecomeMessages()
    {
        // The method is private, so it is called through reflection. Exceptions thrown inside it
        // arrive wrapped in TargetInvocationException, which Evaluate unwraps.
        var evaluate = typeof(ElraNoManager).GetMethod("EvaluateExitCode", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // No settings are needed, since only the manager instance is used.
        using var provider = TestServices.Build();
        using var scope = provider.CreateScope();
        var manager = Manager(scope);
        string Evaluate(int code) => Assert.IsType<InstallationException>(Assert.Throws<TargetInvocationException>(
            () => evaluate.Invoke(manager, new object[] { code })).InnerException).Message;

        // Exit code 0 returns without throwing.
        evaluate.Invoke(manager, new object[] { 0 });
        Assert.Equal("Invalid credentials.", Evaluate(240));
        Assert.Equal("Unknown error: 77", Evaluate(77));
        // The code 256 | 4096 = 4352 sets bits 8 and 12, and the message lists the two failed
        // steps in that order.
        Assert.EndsWith("these steps have failed: Uninstall, Install", Evaluate((1 << 8) | (1 << 12)));
    }

    private class PjlJobManager : JobManager
    {
        public PjlJobManager(ITerminalManager terminalManager) : base(terminalManager)
        {
        }

        /// <summary>
        /// Returns one command that names the job id, so the result of StartJobAsync can be
        /// compared exactly.
        /// </summary>
        protected override List<string> GetPjlCommands(int jobId, JobStartDto jobStart) => new() { $"@PJL JOB NAME=\"{jobId}\"" };
    }

    [Fact]
    public async Task JobCallsReachTheDeviceOrFailForUnknownTerminals()
    {
        await using var standIns = await StandIns.StartAsync();
        await using var provider = await BuildWithPackageAsync(standIns);
        using var scope = provider.CreateScope();
        standIns.StartDevice("127.0.0.36");
        await Manager(scope).CreateOrUpdateAsync("t-1", TestServices.NewElraNo("t-1", "127.0.0.36").TerminalModel, default);
        var jobs = new PjlJobManager(scope.ServiceProvider.GetRequiredService<ITerminalManager>());
        var jobStart = new JobStartDto { User = new() { Id = 7 }, Job = new() { ExternalId = "ext-5" } };
        // The release lists job 5, and the device prints the list it received.
        var release = new JobReleaseInputDto { Values = { ["jobs"] = new JArray(5) } };

        Assert.Equal(new[] { "@PJL JOB NAME=\"5\"" }, await jobs.StartJobAsync("t-1", 5, jobStart));
        Assert.True(await jobs.FinishJobAsync("t-1", 5, true));
        await jobs.ReleaseJobsAsync("t-1", release);
        Assert.Contains("startJob {\"jobId\":5,\"userId\":7,\"externalId\":\"ext-5\"}", standIns.DeviceOutput.ToString());
        Assert.Contains("finishJob {\"jobId\":5,\"success\":true}", standIns.DeviceOutput.ToString());
        Assert.Contains("release {\"jobs\":[5]}", standIns.DeviceOutput.ToString());

        // For an unknown terminal, finishing a job answers false and releasing throws
        // TerminalApiException with NoTerminal. Starting a job throws NotSupportedException.
        Assert.False(await jobs.FinishJobAsync("t-9", 5, true));
        Assert.Equal(TerminalErrorResult.NoTerminal,
            (await Assert.ThrowsAsync<TerminalApiException>(() => jobs.ReleaseJobsAsync("t-9", release))).Error.Result);
        await Assert.ThrowsAsync<NotSupportedException>(() => jobs.StartJobAsync("t-9", 5, jobStart));

        // A device that never got its package info refuses the release.
        standIns.StartDevice("127.0.0.37");
        using (var dbContext = await provider.GetRequiredService<Core.Database.BaseDbContextFactory>().AcquireDbContextAsync())
        {
            // The terminal is saved directly rather than through CreateOrUpdateAsync, so no
            // install step sends this device its package info.
            dbContext.Context.Add(TestServices.NewElraNo("t-2", "127.0.0.37"));
            await dbContext.Context.SaveChangesAsync();
        }

        var refused = await Assert.ThrowsAsync<TerminalApiException>(() => jobs.ReleaseJobsAsync("t-2", release));
        Assert.Equal("No package info received", refused.Message);
    }
}
