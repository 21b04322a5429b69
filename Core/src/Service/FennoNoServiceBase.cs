/*
 * Runs an ASP.NET Core web host through start, pause, continue and stop calls, and announces its
 * availability to an external service registry. OnStart goes through StartAsync, which builds the
 * host, lets the subclass set up the database, initializes packages and the websocket client,
 * starts listening, and then registers the service unless running in debug mode. OnPause and
 * OnContinue unregister and re-register. OnStop unregisters, cancels the shared token source,
 * stops the host and completes the task returned by AwaitStop. _webHost is assigned only in
 * StartAsync, so every other lifecycle call needs StartAsync to have run first.
 */
using System.Runtime.InteropServices;
using Core.Application;
using Core.Common;
using Core.Core;
using Core.WebSocket;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog.Web;
using Options = Core.Application.Options;

namespace Core.Service;

/// <summary>
/// Subclasses supply only the startup type and the database setup; hosting, registration and the
/// lifecycle order are shared here.
/// </summary>
public abstract class FennoNoServiceBase : IDisposable
{
    private readonly IConfiguration _configuration;
    private readonly Options _options;
    private IWebHost _webHost;
    /// <summary>
    /// Completed only by StopAsync, after the host has stopped, so callers awaiting AwaitStop wake
    /// only on a full stop.
    /// </summary>
    private readonly TaskCompletionSource _stopTask;
    /// <summary>
    /// Shared by host start, registry calls and package initialization; it is cancelled both when
    /// start fails and during stop.
    /// </summary>
    protected readonly CancellationTokenSource Cts;

    protected FennoNoServiceBase(IConfiguration configuration, Options options)
    {
        _configuration = configuration;
        _options = options;
        Cts = new CancellationTokenSource();
        _stopTask = new TaskCompletionSource();
    }

    public Task AwaitStop()
    {
        return _stopTask.Task;
    }
    
    #region Lifecycle

    /// <summary>
    /// Returns to its caller at the first await. StartAsync catches and logs its own failures and
    /// returns false, and that result is discarded here.
    /// </summary>
    public async void OnStart(string[] args)
    {
        LoggerManager.Global.Info("Service is starting");
        await StartAsync();
    }

    public void OnContinue()
    {
        // Blocks on the async report so the pause or continue call does not return before the
        // registry call ends.
        using var scope = _webHost.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
        ReportServiceStateAsync(true, scope).GetAwaiter().GetResult();
    }

    public void OnPause()
    {
        using var scope = _webHost.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
        ReportServiceStateAsync(false, scope).GetAwaiter().GetResult();
    }

    public void OnStop()
    {
        LoggerManager.Global.Info("Service is stopping");
        StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Disposes the web host only when called with true, as the parameterless Dispose does.
    /// </summary>
    public void Dispose(bool disposing)
    {
        if (disposing)
        {
            _webHost?.Dispose();
        }
    }

    #endregion

    #region Protected Methods

    protected abstract Task SetupDatabaseAsync(IServiceProvider serviceProvider);
    
    protected abstract Type GetStartup();

    #endregion


    #region Private Methods

    /// <summary>
    /// Builds the same reference for both branches, so an unregister names exactly the entry a
    /// register created. For Brand "Brand A/B", brand becomes "brand a/b", brandFilename becomes
    /// "brand_a-b" and reference becomes "package.brand a/b.{TerminalType}.http". The reference
    /// keeps the space and slash; only the URL path uses the cleaned filename.
    /// </summary>
    private async Task ReportServiceStateAsync(bool available, IServiceScope scope)
    {
        var scopedServiceProvider = scope.ServiceProvider;
        var serviceRegisterer = scopedServiceProvider.GetRequiredService<IServiceRegisterer>();
        var terminalConfig = scopedServiceProvider.GetRequiredService<IOptions<TerminalConfig>>().Value;

        string brand = terminalConfig.Brand.ToLower();
        string brandFilename = brand.Replace(' ', '_').Replace('/', '-');
        string reference = $"package.{brand}.{terminalConfig.TerminalType}.{Uri.UriSchemeHttp}";

        if (available)
        {
            // Advertises plain HTTP on localhost at the configured port, with the package URL path
            // built from the cleaned brand name.
            var registration = new ServiceRegistration
            {
                Name = $"{terminalConfig.Brand} Terminals",
                Reference = reference,
                Description = null,
                Scheme = Uri.UriSchemeHttp,
                Hostname = "localhost",
                Port = _options.Port,
                Private = true,
                Url = $"/package/{brandFilename}",
                Type = ProtocolType.Tcp,
                Tags = $"terminal, {Uri.UriSchemeHttp}",
                Secured = false
            };
            
            await serviceRegisterer.RegisterAsync(registration, Cts.Token);
        }
        else
        {
            await serviceRegisterer.UnregisterAsync(reference, Cts.Token);
        }
    }

    #endregion
    
    #region Start Service

    public async Task<bool> StartAsync()
    {
        try
        {
            _webHost = BuildWebHost();
            var scopeFactory = _webHost.Services.GetRequiredService<IServiceScopeFactory>();
            
            using var scope = scopeFactory.CreateScope();
            // Database setup and package initialization finish before the host starts, so the host
            // does not accept requests until they are ready.
            await InitializeSingletonServicesAsync(scope);

            await _webHost.StartAsync(Cts.Token);

            // In debug mode nothing is registered. StopAsync still sends an unregister for the
            // same reference.
            if (!_options.IsDebug())
            {
                await ReportServiceStateAsync(true, scope);
            }

            return true;
        }
        catch (Exception e)
        {
            // Any failure from building, setup, host start or registration ends here. The token
            // source is cancelled and false is returned instead of rethrowing.
            LoggerManager.Global.Error(e, "Service was not initialized, stopping the service");
            Cts.Cancel();
            return false;
        }
    }

    private async Task StopAsync()
    {
        var scopeFactory = _webHost.Services.GetRequiredService<IServiceScopeFactory>();
        // The scope is not declared with using; the finally block disposes it even when
        // unregistering or stopping throws.
        var scope = scopeFactory.CreateScope();
        
        try
        {
            // Unregistering comes before Cts.Cancel because it passes Cts.Token. In the reverse
            // order the registry call would receive an already-cancelled token.
            await ReportServiceStateAsync(false, scope);

            Cts.Cancel();

            await _webHost.StopAsync();

            // Skipped if unregistering or host stop throws; the exception then reaches OnStop.
            _stopTask.SetResult();
        }
        finally
        {
            scope?.Dispose();
        }
    }

    #endregion


    #region Private Methods

    private IWebHost BuildWebHost()
    {
        // Logging is opened to Debug level and routed through NLog.
        var webHostBuilder = new WebHostBuilder()
            .UseContentRoot(Directory.GetCurrentDirectory())
            .UseStartup(GetStartup())
            .UseConfiguration(_configuration)
            .ConfigureLogging(builder => builder.SetMinimumLevel(LogLevel.Debug))
            .UseNLog();

        // Non-Windows uses Kestrel on every interface, and Windows uses HTTP.sys with a wildcard
        // prefix. Both cap request bodies at 30,000,000 bytes and connections at 1000 on the
        // configured port.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            LoggerManager.Global.Info("Using Kestrel as Http server.");
            webHostBuilder.UseKestrel().ConfigureKestrel(options =>
            {
                options.Limits.MaxRequestBodySize = 30_000_000;
                options.Limits.MaxConcurrentConnections = 1000;
                options.ListenAnyIP(_options.Port);
            });
        }
        else
        {
            webHostBuilder.UseHttpSys(options =>
            {
                // HTTP.sys is set to no authentication schemes with anonymous access, so requests
                // reach the app without a Windows login.
                options.Authentication.Schemes = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None;
                options.Authentication.AllowAnonymous = true;
                options.MaxConnections = 1000;
                options.MaxRequestBodySize = 30_000_000;
                options.UrlPrefixes.Add($"http://+:{_options.Port}/");
            });
        }

        return webHostBuilder.Build();
    }

    /// <summary>
    /// When no package exists, package initialization and the websocket client are both skipped and
    /// only the database is set up.
    /// </summary>
    private async Task InitializeSingletonServicesAsync(IServiceScope scope)
    {
        var scopedServiceProvider = scope.ServiceProvider;

        await SetupDatabaseAsync(scopedServiceProvider);
        
        var packageManager = scopedServiceProvider.GetRequiredService<PackageManager>();
        if (await packageManager.ExistAsync())
        {
            await packageManager.InitAsync(Cts.Token);

            var webSocketClient = scopedServiceProvider.GetRequiredService<IWebSocketClient>();
            // The package's FennoNoUrl is handed to the websocket client as its base URL.
            webSocketClient.StartBackgroundTask((await packageManager.GetPackageAsync()).FennoNoUrl);
        }
    }

    #endregion
    
    public void Dispose()
    {
        Dispose(true);
    }
}
