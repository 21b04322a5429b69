using Core.Controllers.DTOs;
using Core.Database.Model;
using Core.Helpers;
using Core.Network.Model;
using Flurl.Http;
using Flurl.Http.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Core;

/// <summary>
/// HTTP client for the print-management server; Package must be set before any call, because it
/// supplies the base URL and credentials.
/// </summary>
public class FennoNoService
{
    private readonly IFlurlClientFactory _flurlClientFactory;

    private Package? _package;
    private IFlurlClient _flurlClient = null!;
    private readonly ILogger<FennoNoService> _logger;
    private AuthData? _authData;
    private AuthData? _packageAuthData;

    public FennoNoService(IFlurlClientFactory flurlClientFactory, ILogger<FennoNoService> logger)
    {
        _flurlClientFactory = flurlClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The getter suppresses null even though Package may be unset.
    /// </summary>
    public Package? Package
    {
        get => _package!;
        set
        {
            _package = value;
            // Setting a package swaps the client and drops the cached token, which was issued for
            // the package before; _packageAuthData is reset too.
            _flurlClient = _flurlClientFactory.Get(_package.FennoNoUrl);
            _flurlClient.BaseUrl = _package.FennoNoUrl;
            _authData = null;
            _packageAuthData = new AuthData();
        }
    }

    /// <summary>
    /// Gets server certificate from fennoNo and returns it as a string
    /// </summary>
    public async Task<string> GetServerCertificateAsync(CancellationToken ct = default)
    {
        var response = _flurlClient.Request("api", "v3", "certificates", "server");
        // Short timeout so a terminal waiting on hello is not held for long.
        response.Settings.Timeout = TimeSpan.FromSeconds(5); //Why? Because terminal is blocked during hello
        return await response.WithOAuthBearerToken(await GetToken(ct)).GetStringAsync(ct);
    }


    /// <summary>
    /// Gets server certificate authority from fennoNo and returns it as a string
    /// </summary>
    public async Task<string> GetServerCertificateAuthorityAsync(CancellationToken ct = default)
    {
        var response = _flurlClient.Request("api", "v3", "certificates", "ca");
        response.Settings.Timeout = TimeSpan.FromSeconds(5); //Why? Because terminal is blocked during hello
        return await response.WithOAuthBearerToken(await GetToken(ct)).GetStringAsync(ct);
    }


    /// <summary>
    /// Gets environmental config (ports and endpoints)
    /// </summary>
    public Task<ServerConfig> GetServerConfigAsync()
    {
        return GetServerConfigAsync(CancellationToken.None);
    }

    /// <summary>
    /// Gets environmental config (ports and endpoints)
    /// </summary>
    public async Task<ServerConfig> GetServerConfigAsync(CancellationToken ct)
    {
        var response = _flurlClient.Request("api", "v3", "server", "config");
        response.Settings.Timeout = TimeSpan.FromSeconds(5); //Why? Because terminal is blocked during hello
        return await response.WithOAuthBearerToken(await GetToken(ct)).GetJsonAsync<ServerConfig>(ct);
    }


    /// <summary>
    /// Asks fennoNo backend to cancel all jobs in the specified terminal queue.
    /// </summary>
    /// <param name="terminalId">Terminal id</param>
    public Task CancelJobs(string terminalId)
    {
        return CancelJobs(terminalId, CancellationToken.None);
    }

    /// <summary>
    /// Asks fennoNo backend to cancel all jobs in the specified terminal queue.
    /// </summary>
    /// <param name="terminalId">Terminal id</param>
    public async Task CancelJobs(string terminalId, CancellationToken ct)
    {
        var response = _flurlClient.Request("api", "v3", "jobs", "release", "cancel");
        await response.WithOAuthBearerToken(await GetToken(ct)).PostJsonAsync(new
        {
            terminalId = terminalId
        }, ct);
    }

    /// <summary>
    /// Reuses the cached token until IsValid fails, then requests a new one with client
    /// credentials.
    /// </summary>
    public async Task<string> GetToken(CancellationToken ct)
    {
        if (_authData == null || !_authData.IsValid())
        {
            try
            {
                //Issues here indicate that the user might need to update the certificates. Seek windows certificate browser.
                var response = _flurlClient.Request("api", "auth", "token");
                // Three seconds, shorter than the API calls, for the same reason as their
                // five-second limit.
                response.Settings.Timeout = TimeSpan.FromSeconds(3); //Why? Because terminal is blocked during hello
                _authData = new AuthData
                {
                    Token = await response.PostJsonAsync(new AuthorizationInputDto
                        {
                            ClientId = _package!.ClientId,
                            Secret = _package.Secret,
                            Scope = _package.Scope,
                            GrantType = "client_credentials"
                        },
                        ct).ReceiveJson<AuthorizationOutputDto>()
                };
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Can't get authentication token");
                throw;
            }
        }

        return _authData!.Token!.AccessToken!;
    }

    public Task<HelloResponse[]> HelloAsync(IEnumerable<HelloDto> helloDtos)
    {
        return HelloAsync(helloDtos, CancellationToken.None);
    }

    public async Task<HelloResponse[]> HelloAsync(IEnumerable<HelloDto> helloDtos, CancellationToken ct)
    {
        var response = _flurlClient.Request("api", "v3", "terminals", "hello");

        return await response.WithOAuthBearerToken(await GetToken(ct)).PostJsonAsync(helloDtos, ct).ReceiveJson<HelloResponse[]>();
    }


    public Task<HeartBeatResponse[]> HeartBeatAsync(List<HeartBeatDto> heartBeatDtos)
    {
        return HeartBeatAsync(heartBeatDtos, CancellationToken.None);
    }

    public async Task<HeartBeatResponse[]> HeartBeatAsync(List<HeartBeatDto> heartBeatDtos, CancellationToken ct)
    {
        //Why? Because terminal is blocked during hello. SRV-7200
        //Why? Because devices maybe slow to answer. --> Timeout is set to 10 secs. SRV-7453
        //Why? To avoid race condition between Heartbeat and Hello threads. SRV-7156
        var response = _flurlClient.Request("api", "v3", "terminals", "heartbeat");
        // Each try may take 10 seconds; with 5 retries 5 seconds apart, one call can last about 6
        // × 10 + 5 × 5 = 85 seconds.
        response.Settings.Timeout = TimeSpan.FromSeconds(10);

        // Only timeouts are retried; other HTTP errors reach the caller right away.
        return await Policy.Handle<FlurlHttpTimeoutException>()
            .WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(5))
            .ExecuteAsync(async () => await response.WithOAuthBearerToken(await GetToken(ct)).PostJsonAsync(heartBeatDtos, ct).ReceiveJson<HeartBeatResponse[]>());
    }

    public Task<ThemeDetailsDto?> GetThemeAsync(string themeId)
    {
        return GetThemeAsync(themeId, CancellationToken.None);
    }

    public async Task<ThemeDetailsDto?> GetThemeAsync(string themeId, CancellationToken ct)
    {
        // Unlike the other calls, the theme and sprite requests carry no bearer token.
        var response = _flurlClient.Request("api", "v2", "themes", themeId, "terminal");

        return await response.GetJsonAsync<ThemeDetailsDto>(ct);
    }

    public async Task<Image<Rgba32>?> GetSpriteAsync(string themeId, string spriteUrl)
    {
        return await GetSpriteAsync(themeId, spriteUrl, CancellationToken.None);
    }

    public async Task<Image<Rgba32>?> GetSpriteAsync(string themeId, string spriteUrl, CancellationToken ct)
    {
        var response = _flurlClient.Request("api", "v2", "themes", themeId, spriteUrl);

        return await response.GetRgba32ImageAsync(ct);
    }

    public async Task<HttpResponseMessage?> SubmitScanAsync(string scanProfileId, object data)
    {
        return await SubmitScanAsync(scanProfileId, data, CancellationToken.None);
    }

    public async Task<HttpResponseMessage?> SubmitScanAsync(string scanProfileId, object data, CancellationToken ct)
    {
        var response = _flurlClient.Request("api", "v3", "scanProfiles", scanProfileId, "submit");

        return await response
            .WithOAuthBearerToken(await GetToken(ct))
            .PostJsonAsync(data, ct);
    }

    public async Task PrintJobsAsync(string terminalId, int userId, int projectId, List<int> jobIds, CancellationToken ct)
    {
        var response = _flurlClient.Request("api", "v3", "jobs", "release");

        await response.WithOAuthBearerToken(await GetToken(ct)).PostJsonAsync(new
        {
            userId = userId,
            terminalId = terminalId,
            projectId = projectId,
            jobs = jobIds,
            releaseOptions = new ReleaseOptionsDto()
        }, ct);
    }
}

/// <summary>
/// Caches a token with the local time it was received, to tell when it runs out.
/// </summary>
public class AuthData
{
    private AuthorizationOutputDto? _token;
    private DateTime _tokenAcquiredTime;

    /// <summary>
    /// AuthorizationOutputDto.ExpiresIn = Seconds the token can be used.
    /// </summary>
    public AuthorizationOutputDto? Token
    {
        get => _token;
        set
        {
            _token = value;
            // The lifetime counts from when the response is stored, not from when the server
            // issued the token.
            _tokenAcquiredTime = DateTime.Now;
        }
    }

    public bool IsValid()
    {
        if (Token == null)
        {
            return false;
        }
        var expireTime = _tokenAcquiredTime.Add(TimeSpan.FromSeconds(_token!.ExpiresIn));

        // This will prevent new hello being sent.
        return expireTime >= DateTime.Now.Add(TimeSpan.FromMinutes(5));
    }
}
