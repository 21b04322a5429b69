/*
 * Package lifecycle hooks: installing completes at once with no work, and updating calls
 * ResetAllAsync on the terminal manager.
 */
using Core.Database;
using Flurl;
using Flurl.Http;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Core;

public interface IPackageInstaller
{
    public Task InstallAsync();
    public Task UpdateAsync();
}

public class PackageInstaller : IPackageInstaller
{
    private readonly ITerminalManager _terminalManager;

    public PackageInstaller(ITerminalManager terminalManager, ILogger<PackageInstaller> logger)
    {
        _terminalManager = terminalManager;
    }

    public Task InstallAsync()
    {
        return Task.CompletedTask;
    }

    public async Task UpdateAsync()
    {
        // CancellationToken.None means the caller of UpdateAsync cannot cancel a reset once it has
        // started.
        await _terminalManager.ResetAllAsync(CancellationToken.None);
    }
}
