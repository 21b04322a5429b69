/*
 * Keeps the single package row from the database cached in memory and uses it to bring up the
 * server configuration. InitAsync loads the package, reads services.ini, rewrites the package URL
 * port to the configured proxy port when they differ, then fetches the server config, certificate
 * and certificate authority from the remote service, retrying forever, and applies the configured
 * log level. SetPackageAsync replaces the stored package and reruns InitAsync. The fetched
 * configuration is kept in the public ServerConfigStore.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Common;
using Core.Database;
using Core.Database.Model;
using Core.Network;
using Core.Network.Model;
using Flurl.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Polly;

namespace Core.Core;

public class PackageManager
{
    private readonly FennoNoService _fennoNoService;
    private readonly ILogger<PackageManager> _logger;
    private readonly ServicesIniFileHandler _servicesIniHandler;
    public ServerConfigStore ServerConfigStore { get; }
    /// <summary>
    /// Null until first loaded or set; once filled, GetPackageAsync and ExistAsync no longer query
    /// the database.
    /// </summary>
    private Package _package;
    private readonly BaseDbContextFactory _dbContextFactory;

    public PackageManager(BaseDbContextFactory dbContextFactory, FennoNoService fennoNoService, ILogger<PackageManager> logger,
        ServerConfigStore serverConfigStore, ServicesIniFileHandler servicesIniHandler)
    {
        _dbContextFactory = dbContextFactory;
        _fennoNoService = fennoNoService;
        _logger = logger;
        _servicesIniHandler = servicesIniHandler;
        this.ServerConfigStore = serverConfigStore;
    }

    public async Task InitAsync(CancellationToken token = default)
    {
        _package = await GetPackageAsync(token);
        // Must run before the port update, which reads proxy.port from the loaded file.
        _servicesIniHandler.LoadFile();
        await UpdateServerPortFromConfigurationAsync(token);

        try
        {
            _fennoNoService.Package = _package;
            // Retries only FlurlHttpException, without limit, waiting 2 s after the first failure,
            // then 4, 6 and so on, capped at 60 s from the 30th retry; any other exception goes
            // straight to the catch.
            var retryPolicy = Policy.Handle<FlurlHttpException>().WaitAndRetryForeverAsync(i => 
                TimeSpan.FromSeconds(Math.Min(i * 2, 60)));
            await retryPolicy.ExecuteAsync(GetServerConfigAsync, token);
            UpdateLogLevel();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error loading server config");
            throw;
        }
    }

    public async Task<bool> ExistAsync(CancellationToken token = default)
    {
        if (_package != null) return true;
        using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
        return await dbContext.Context.Packages.AnyAsync(cancellationToken: token);
    }

    public async Task<Package> GetPackageAsync(CancellationToken token = default)
    {
        if (_package == null)
        {
            using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
            // Single throws when the table holds no package or more than one, so exactly one row
            // is expected.
            _package = dbContext.Context.Packages.Single();
        }

        return _package;
    }

    public async Task SetPackageAsync(Package package, CancellationToken token = default)
    {
        using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
        // When a package is cached its row is removed first, keeping the single row that
        // GetPackageAsync requires.
        if (_package != null)
        {
            dbContext.Context.Packages.Remove(_package);
        }

        await dbContext.Context.Packages.AddAsync(package, token);
        await dbContext.Context.SaveChangesAsync(token);
        _package = package;
        // Reinitialising applies the new package's URL, the services.ini port and a fresh server
        // config.
        await InitAsync(token);
    }

    public async Task UpdatePackageAsync(Package package, CancellationToken token)
    {
        using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
        dbContext.Context.Packages.Update(package);
        await dbContext.Context.SaveChangesAsync(token);
    }

    private async Task GetServerConfigAsync(CancellationToken ct = default)
    {
        // This call has no local catch, so its FlurlHttpException reaches the retry policy in
        // InitAsync.
        ServerConfigStore.ServerConfig = await _fennoNoService.GetServerConfigAsync(ct);

        try
        {
            ServerConfigStore.ServerConfig.ServerCertificate = await _fennoNoService.GetServerCertificateAsync(ct);
        }
        catch (FlurlHttpException)
        {
            _logger.LogWarning("Server certificate was not downloaded");
            ServerConfigStore.ServerConfig.ServerCertificate = null;
        }

        try
        {
            ServerConfigStore.ServerConfig.ServerCertificateAuthority =
                await _fennoNoService.GetServerCertificateAuthorityAsync(ct);
        }
        catch (FlurlHttpException)
        {
            _logger.LogWarning("Server certificate Authority was not downloaded");
            ServerConfigStore.ServerConfig.ServerCertificateAuthority = null;
        }
    }

    private void UpdateLogLevel()
    {
        var logLevel = ParseLogLevel(ServerConfigStore.ServerConfig.LogLevel?.MinimumLevel);
        LoggerManager.Instance.UpdateLogLevel(logLevel);
    }

    private static NLog.LogLevel ParseLogLevel(FennoNoLogLevel? logLevel)
    {
        if (logLevel.HasValue)
        {
            // Warning maps to Warn, Critical to Fatal, and any unlisted value to Info.
            return logLevel switch
            {
                FennoNoLogLevel.Trace => NLog.LogLevel.Trace,
                FennoNoLogLevel.Debug => NLog.LogLevel.Debug,
                FennoNoLogLevel.Info => NLog.LogLevel.Info,
                FennoNoLogLevel.Warning => NLog.LogLevel.Warn,
                FennoNoLogLevel.Error => NLog.LogLevel.Error,
                FennoNoLogLevel.Critical => NLog.LogLevel.Fatal,
                _ => NLog.LogLevel.Info
            };
        }

        return NLog.LogLevel.Info;
    }

    private async Task<bool> UpdateServerPortFromConfigurationAsync(CancellationToken token = default)
    {
        _logger.LogDebug("Updating server port");
        
        // Falls back to 8090 when the key is missing or not an integer.
        var proxyPort = _servicesIniHandler.GetInt(ServicesIniFileHandler.ProxyPort, 8090);
        
        return await UpdatePort(proxyPort, token);
    }

    private async Task<bool> UpdatePort(int proxyPort, CancellationToken token = default)
    {
        var package = await GetPackageAsync(token);
        
        // Uri.Port gives the scheme's default port when the URL has none, for example 80 for http.
        Uri fennonoUrl = new(package.FennoNoUrl);
        var serverPort = fennonoUrl.Port;
         
        // For example, a URL on port 8080 with proxy.port 8090 is rewritten to 8090 and saved;
        // with 8090 on both, it returns false and nothing is written.
        if (serverPort == proxyPort)
        {
            return false;
        }
        
        _logger.LogDebug("Port has changed from {} into {}", fennonoUrl.Port, proxyPort);
        
        package.FennoNoUrl = new UriBuilder(fennonoUrl) { Port = proxyPort }.ToString();
        // The remote service gets the changed package so that later calls use the new port.
        _fennoNoService.Package = package;
        await UpdatePackageAsync(package, token);
        return true;   
    }
}

public class ServerConfigStore
{
    public ServerConfig ServerConfig { get; set; }
}
