// Stand-in for the print-management server (FennoNo in the code) that installs and drives the
// service. It does that server's work for every call the service makes: client-credentials tokens
// for the client it is started with, its server config (log level and license), PEM certificates
// made at its start, hello and heartbeat answers, themes and sprites from a folder, scan submits,
// job release and cancel (logged), and the websocket subscribe / unsubscribe protocol. Two admin
// calls change its license and log level and publish license.change / settings.change.
// Settings: --urls, --ClientId, --Secret, --Brand, --Themes (folder), --LogLevel, --TokenLifetime (s).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Core.Controllers.DTOs;
using Core.Network.Model;
using Core.WebSocket;

namespace FennoNoServer;

public static class Server
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        var app = builder.Build();
        var settings = app.Configuration;
        var log = app.Logger;
        var brand = settings["Brand"] ?? "Ralvirix";
        var themes = settings["Themes"];
        var tokenLifetime = settings.GetValue("TokenLifetime", 3600);
        var logLevel = settings.GetValue("LogLevel", FennoNoLogLevel.Info);
        JsonNode license = new JsonObject();
        var tokens = new ConcurrentDictionary<string, DateTime>();
        var knownTerminals = new ConcurrentDictionary<string, bool>();
        var messages = new Messages(token => IsIssued(tokens, token), log);
        var (serverPem, caPem) = MakeCertificates();

        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            if (context.Request.Path.StartsWithSegments("/api/v3") &&
                !(authorization.StartsWith("Bearer ") && IsIssued(tokens, authorization["Bearer ".Length..])))
            {
                log.LogWarning("{Path}: no valid token", context.Request.Path);
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next();
        });

        app.MapPost("/api/auth/token", (JsonObject body) =>
        {
            if ((string?) body["client_id"] != settings["ClientId"] || (string?) body["client_secret"] != settings["Secret"])
            {
                log.LogWarning("Token refused for client {Client}", (string?) body["client_id"]);
                return Results.Unauthorized();
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tokens[token] = DateTime.UtcNow.AddSeconds(tokenLifetime);
            log.LogInformation("Token issued to client {Client}", (string?) body["client_id"]);
            return Results.Json(new { access_token = token, expires_in = tokenLifetime });
        });

        app.MapGet("/api/v3/server/config", () => Results.Json(new { logLevel = new { minimumLevel = logLevel }, license }));
        app.MapGet("/api/v3/certificates/server", () => serverPem);
        app.MapGet("/api/v3/certificates/ca", () => caPem);

        app.MapPost("/api/v3/terminals/hello", (HelloDto[] hellos) => hellos.Select(hello =>
        {
            var result = hello.Brand == brand ? HelloResultResult.Success : HelloResultResult.InvalidConfiguration;
            if (result == HelloResultResult.Success)
            {
                knownTerminals[hello.Id] = true;
            }

            log.LogInformation("Hello from terminal {Id} ({Brand}, {Address}): {Result}", hello.Id, hello.Brand, hello.IpAddress, result);
            return new HelloResponse { Id = hello.Id, Result = new HelloResult { Result = result } };
        }).ToArray());

        app.MapPost("/api/v3/terminals/heartbeat", (HeartBeatDto[] heartBeats) => heartBeats.Select(heartBeat =>
        {
            var result = knownTerminals.ContainsKey(heartBeat.Id) ? HeartbeatResultResult.Success : HeartbeatResultResult.Failure;
            log.LogInformation("Heartbeat of terminal {Id} (idle {Idle}, user {User}, jobs {Jobs}): {Result}", heartBeat.Id,
                heartBeat.Status.Idle, heartBeat.Status.InteractiveUserId, heartBeat.Status.Jobs, result);
            return new HeartBeatResponse { Id = heartBeat.Id, Result = result };
        }).ToArray());

        app.MapGet("/api/v2/themes/{id}/{name}", (string id, string name) =>
        {
            var file = themes == null ? null : Path.GetFullPath(Path.Combine(themes, id, name == "terminal" ? "terminal.json" : name));
            return File.Exists(file)
                ? Results.File(file, name == "terminal" ? "application/json" : "application/octet-stream")
                : Results.NotFound();
        });

        app.MapPost("/api/v3/scanProfiles/{id}/submit", async (string id, HttpRequest request) =>
            log.LogInformation("Scan submitted to profile {Id}: {Body}", id, await ReadBodyAsync(request)));
        app.MapPost("/api/v3/jobs/release", async (HttpRequest request) =>
            log.LogInformation("Jobs released: {Body}", await ReadBodyAsync(request)));
        app.MapPost("/api/v3/jobs/release/cancel", async (HttpRequest request) =>
            log.LogInformation("Job release cancelled: {Body}", await ReadBodyAsync(request)));

        app.Map("/platform/messages", messages.AcceptAsync);

        app.MapPost("/admin/license", async (JsonObject newLicense) =>
        {
            license = newLicense;
            await messages.PublishAsync("license.change");
        });
        app.MapPost("/admin/loglevel/{level}", async (FennoNoLogLevel level) =>
        {
            logLevel = level;
            await messages.PublishAsync("settings.change");
        });

        return app;
    }

    private static bool IsIssued(ConcurrentDictionary<string, DateTime> tokens, string? token)
        => token != null && tokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow;

    private static async Task<string> ReadBodyAsync(HttpRequest request) => await new StreamReader(request.Body).ReadToEndAsync();

    private static (string Server, string Authority) MakeCertificates()
    {
        var now = DateTimeOffset.UtcNow;
        using var authorityKey = RSA.Create(2048);
        var authorityRequest = new CertificateRequest("CN=Stand-in Authority", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var authority = authorityRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));

        using var serverKey = RSA.Create(2048);
        var serverRequest = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var server = serverRequest.Create(authority, now.AddDays(-1), now.AddMonths(6), RandomNumberGenerator.GetBytes(8));
        return (server.ExportCertificatePem(), authority.ExportCertificatePem());
    }
}

/// <summary>
/// The websocket channel: subscriptions by id and topic, and the messages published to them.
/// </summary>
internal class Messages
{
    private readonly Func<string?, bool> _isIssued;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<int, (Subscriber Subscriber, string Topic)> _subscriptions = new();
    private int _lastId;

    public Messages(Func<string?, bool> isIssued, ILogger log)
    {
        _isIssued = isIssued;
        _log = log;
    }

    public async Task AcceptAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var subscriber = new Subscriber(socket);
        try
        {
            while (await subscriber.ReceiveAsync() is { } packet)
            {
                await HandleAsync(subscriber, packet);
            }
        }
        catch (WebSocketException e)
        {
            _log.LogInformation("Websocket closed: {Message}", e.Message);
        }
        finally
        {
            foreach (var subscription in _subscriptions.Where(s => s.Value.Subscriber == subscriber))
            {
                _subscriptions.TryRemove(subscription.Key, out _);
            }
        }
    }

    private async Task HandleAsync(Subscriber subscriber, JsonNode packet)
    {
        var data = packet["data"];
        switch ((ClientSentPacketOpCode) (int) packet["opcode"]!)
        {
            case ClientSentPacketOpCode.Subscribe when _isIssued((string?) data?["authToken"]):
                var id = Interlocked.Increment(ref _lastId);
                _subscriptions[id] = (subscriber, (string) data!["topic"]!);
                _log.LogInformation("Subscription {Id} to {Topic}", id, (string) data["topic"]!);
                await subscriber.SendAsync(ServerSentPackageOpCode.Result, id);
                break;
            case ClientSentPacketOpCode.Subscribe:
                _log.LogWarning("Subscription refused: no valid token");
                await subscriber.SendAsync(ServerSentPackageOpCode.Error, new { code = ErrorCode.Unknown, msg = "Invalid token" });
                break;
            case ClientSentPacketOpCode.Unsubscribe:
                _subscriptions.TryRemove((int) data!["id"]!, out _);
                _log.LogInformation("Unsubscribed {Id}", (int) data["id"]!);
                break;
        }
    }

    public async Task PublishAsync(string topic)
    {
        foreach (var (id, (subscriber, _)) in _subscriptions.Where(s => s.Value.Topic == topic))
        {
            _log.LogInformation("Publishing {Topic} to subscription {Id}", topic, id);
            await subscriber.SendAsync(ServerSentPackageOpCode.Message, new { id, topic, @params = new { } });
        }
    }
}

internal class Subscriber
{
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _sending = new(1);

    public Subscriber(WebSocket socket)
    {
        _socket = socket;
    }

    public async Task<JsonNode?> ReceiveAsync()
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        return JsonNode.Parse(message.ToArray());
    }

    public async Task SendAsync(ServerSentPackageOpCode opCode, object data)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new { opcode = opCode, data });
        await _sending.WaitAsync();
        try
        {
            await _socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sending.Release();
        }
    }
}
