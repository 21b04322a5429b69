/*
 * Keeps a websocket connection to a message server and reacts to pushed topic messages.
 * StartBackgroundTask stores a base URL and starts a long-running task that builds the client,
 * wires its reconnection, disconnection and message streams, and then blocks until Dispose. On
 * each reconnection, ids recorded earlier are unsubscribed and the settings, license and subclass
 * topics are subscribed again. Result packets add the returned ids to a locked list.
 * settings.change reloads packages and runs an update; license.change fetches the server config
 * and pushes the new license to terminals. The address comes from services.ini, or else from the
 * base URL.
 */
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Core.Common;
using Core.Core;
using Core.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Websocket.Client;
using Websocket.Client.Models;

namespace Core.WebSocket;

public class WebSocketClient : IWebSocketClient
{
    protected const string SettingsChange = "settings.change";
    protected const string LicenseChange = "license.change";
    private readonly ILogger<WebSocketClient> _logger;
    private readonly JsonSerializerSettings _jsonSerializerSettings;
    private readonly FennoNoService _fennoNoService;
    /// <summary>
    /// Server-issued subscription ids. They are added from Result packets on thread-pool tasks and
    /// drained on reconnection, so every access locks the list itself.
    /// </summary>
    private readonly List<int> _subscriptionIds;
    /// <summary>
    /// Set to CancellationToken.None, so the waits, delays and tasks given this token cannot be
    /// cancelled through it.
    /// </summary>
    private readonly CancellationToken _cancellationToken;
    private readonly ServicesIniFileHandler _servicesIniFileHandler;
    private readonly bool _debug;
    /// <summary>
    /// Holds the background task after the client starts; Dispose sets it to let that task finish.
    /// </summary>
    private readonly ManualResetEventSlim _exitEvent = new();

    private WebsocketClient _client;
    private string _fennonoUrl;
    protected readonly IServiceScopeFactory ScopeFactory;
    
    public WebSocketClient(FennoNoService fennoNoService, ILogger<WebSocketClient> logger, IServiceScopeFactory scopeFactory, ServicesIniFileHandler servicesIniFileHandler, IConfiguration configuration)
    {
        _logger = logger;
        _jsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
        ScopeFactory = scopeFactory;
        _fennoNoService = fennoNoService;
        _subscriptionIds = new List<int>();
        _cancellationToken = CancellationToken.None;
        _servicesIniFileHandler = servicesIniFileHandler;
        _debug = configuration.GetValue<bool>("OPT:DEBUG", false);
    }

    public void StartBackgroundTask(string fennonoUrl)
    {
        if (_client is not null || fennonoUrl is null) return;
        
        // Stored before the task starts because GetDefaultWebSocketUri reads it whenever an
        // address is built.
        _fennonoUrl = fennonoUrl;
        var thread = new Task(async () => { await StartAsync(); }, _cancellationToken, TaskCreationOptions.LongRunning);
        thread.Start();
    }

    private async Task StartAsync()
    {
        try
        {
            var url = GetWebSocketUri();
            _client = new WebsocketClient(url, () =>
            {
                var clientWebSocket = new ClientWebSocket();
                if (_debug)
                {
                    clientWebSocket.Options.RemoteCertificateValidationCallback += (_, _, _, _) => true;
                }

                return clientWebSocket;
            })
            {
                // The library reconnects after 30 minutes with no received message, and waits 20
                // seconds before retrying after a failed connection.
                ReconnectTimeout = TimeSpan.FromMinutes(30),
                ErrorReconnectTimeout = TimeSpan.FromSeconds(20)
            };
            // Websocket.Client also reports the first connection here as an Initial reconnection,
            // so the initial subscriptions are made through this handler too.
            _client.ReconnectionHappened.Subscribe(async info =>
            {
                await OnReconnectionHappenedAsync(info);
            });

            _client.DisconnectionHappened.Subscribe(async info => { await OnDisconnectionHappenedAsync(info); });
            _client.MessageReceived.Subscribe(OnMessageReceived);


            _logger.LogDebug("Starting web socket: {}", url);
            await _client.Start();
            _logger.LogDebug("Web socket is started");

            // Parks this thread for the client's lifetime; Dispose sets the event.
            _exitEvent.Wait(_cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception in web socket thread");
        }
        finally
        {
            _logger.LogDebug("Web socket thread stopped");
        }
    }

    #region Dispose

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        _client?.Dispose();
        _exitEvent.Set();
    }

    #endregion

    /// <summary>
    /// Each message is handled on its own thread-pool task, so packets can be processed
    /// concurrently and out of order. Errors are caught inside ProcessPacketResultAsync.
    /// </summary>
    private void OnMessageReceived(ResponseMessage message) 
        => Task.Run(async () => await ProcessPacketResultAsync(message.ToString()), _cancellationToken);

    /// <summary>
    /// Old ids are dropped before resubscribing, so the list collects only ids the server returns
    /// for the current connection.
    /// </summary>
    private async Task OnReconnectionHappenedAsync(ReconnectionInfo info)
    {
        _logger.LogDebug("Reconnection happened, type: {}", info.Type);

        UnsubscribeEvents();

        await SubscribeEventsAsync();
    }

    private async Task SubscribeEventsAsync()
    {
        IEnumerable<string> events = new[] {SettingsChange, LicenseChange};
        var topics = GetTopics();
        
        // Union removes duplicates, so a subclass topic equal to settings.change is subscribed
        // once. All subscribe sends run in parallel.
        await Task.WhenAll(events.Union(topics).Select(SubscribeTopicAsync));
    }

    /// <summary>
    /// Subclasses override this to add their own topics to every subscription round, and handle
    /// them in HandleMessageAsync.
    /// </summary>
    protected virtual IEnumerable<string> GetTopics() => Array.Empty<string>();

    private async Task OnDisconnectionHappenedAsync(DisconnectionInfo info)
    {
        _logger.LogDebug("Disconnection happened, type: {}", info.Type);

        // Only a server close, a lost connection or an error triggers this extra reconnect after
        // 30 seconds. Other disconnection types, such as one started by the client, do not.
        if (info.Type is DisconnectionType.ByServer or DisconnectionType.Lost or DisconnectionType.Error)
        {
            await Task.Delay(TimeSpan.FromSeconds(30), _cancellationToken);
            await ReconnectAsync();
        }
    }

    private async Task ReconnectAsync()
    {
        try
        {
            // The address is re-read on every attempt, so a changed services.ini takes effect at
            // the next reconnect.
            var url = GetWebSocketUri();
            _logger.LogDebug("Trying to reconnect to web socket {}", url);
            _client.Url = url;
            await _client.Reconnect();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when reconnecting to web socket");
        }
    }

    private void UnsubscribeEvents()
    {
        // Result packets are handled on the thread pool, so the ids are taken under a lock.
        int[] subscriptionIds;
        lock (_subscriptionIds)
        {
            subscriptionIds = _subscriptionIds.ToArray();
            // Ids are cleared even if some unsubscribe sends fail.
            _subscriptionIds.Clear();
        }

        // Sends happen outside the lock, so Result handling is not held up while the unsubscribe
        // packets go out.
        foreach (var subscriptionId in subscriptionIds)
        {
            try
            {
                var jsonRequest = JsonConvert.SerializeObject(new UnsubscribeRequest(new UnsubscribeData
                {
                    Id = subscriptionId
                }), _jsonSerializerSettings);
                _logger.LogDebug("Un-subscribing {}", subscriptionId);
                _client.Send(jsonRequest);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error when un-subscribing {}", subscriptionId);
            }
        }
    }

    /// <summary>
    /// Fetches an auth token for each subscribe. The server's id for the subscription arrives later
    /// as a Result packet. Failures are logged rather than thrown, so one bad topic does not fail
    /// the Task.WhenAll in SubscribeEventsAsync.
    /// </summary>
    protected async Task SubscribeTopicAsync(string topic)
    {
        try
        {
            var subscribeRequest = new SubscribeRequest(new()
            {
                AuthToken = await _fennoNoService.GetToken(_cancellationToken),
                Topic = topic,
                Filter = Array.Empty<SubscribeFilter>()
            });

            var jsonRequest = JsonConvert.SerializeObject(subscribeRequest, _jsonSerializerSettings);
            _logger.LogDebug("Subscribing {}", topic);
            _client.Send(jsonRequest);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when subscribing to topic '{}'", topic);
        }
    }

    private async Task ProcessPacketResultAsync(string message)
    {
        _logger.LogDebug("Processing packet result: {}", message);

        try
        {
            var packetResult = JsonConvert.DeserializeObject<ResultPacket>(message, _jsonSerializerSettings);

            // Data is passed on as its JSON text. Opcodes not listed here are ignored without
            // logging.
            switch (packetResult.OpCode)
            {
                case ServerSentPackageOpCode.Message:
                    await ProcessMessageDataAsync(packetResult.Data.ToString());
                    break;

                case ServerSentPackageOpCode.Error:
                    ProcessErrorData(packetResult.Data.ToString());
                    break;

                case ServerSentPackageOpCode.Result:
                    ProcessResultData(packetResult.Data.ToString());
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when processing packet result; {}", message);
        }
    }

    private void ProcessErrorData(string data) => _logger.LogDebug("Processing error data: {}", data);

    /// <summary>
    /// The data text must be a whole number; "42" records id 42. Non-numeric text throws in
    /// Convert.ToInt32 and is logged by ProcessPacketResultAsync.
    /// </summary>
    private void ProcessResultData(string data)
    {
        _logger.LogDebug("Successfully subscribing a topic. SubscriptionId: {}", data);
        lock (_subscriptionIds)
        {
            _subscriptionIds.Add(Convert.ToInt32(data));
        }
    }

    private async Task ProcessMessageDataAsync(string data)
    {
        var messageData = JsonConvert.DeserializeObject<MessageData>(data);
        
        await HandleMessageAsync(messageData);
    }

    /// <summary>
    /// Topics other than the two built-in ones are ignored unless a subclass overrides this method.
    /// </summary>
    protected virtual async Task HandleMessageAsync(MessageData messageData)
    {
        switch (messageData.Topic)
        {
            case SettingsChange:
                await ProcessSettingsChangeAsync(messageData.Id);
                break;

            case LicenseChange:
                await ProcessLicenseChangeAsync(messageData.Id);
                break;
        }
    }

    private async Task ProcessSettingsChangeAsync(int dataId)
    {
        _logger.LogDebug("Processing {}. Data Id: {}", SettingsChange, dataId);
        try
        {
            // InitAsync is awaited before UpdateAsync, so the installer update starts only after
            // package initialization has finished.
            await Fire.Wait(ScopeFactory, async (PackageManager packageManager, IPackageInstaller packageInstaller) =>
            {
                await packageManager.InitAsync(_cancellationToken);
                await packageInstaller.UpdateAsync();
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when processing {}; Data Id: {}", SettingsChange, dataId);
        }
    }

    private async Task ProcessLicenseChangeAsync(int dataId)
    {
        _logger.LogDebug("Processing {}. Data Id: {}", LicenseChange, dataId);
        try
        {
            await Fire.Wait(ScopeFactory, async (ITerminalManager terminalManager, FennoNoService fennonoService, PackageManager packageManager) =>
            {
                // The license is stored in the package manager's server config before it is pushed
                // to the terminals.
                var serverConfig = await fennonoService.GetServerConfigAsync(CancellationToken.None);
                packageManager.ServerConfigStore.ServerConfig.License = serverConfig.License;
                await terminalManager.UpdateLicenseAsync(serverConfig.License);
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when processing {}; Data Id: {}", LicenseChange, dataId);
        }
    }

    /// <summary>
    ///     Returns the Uri read from services.ini file. If the Uri is not available, create new with default value.
    /// </summary>
    private Uri GetWebSocketUri()
    {
        try
        {
            // A null result means a value was missing from services.ini. Both that case and any
            // exception fall back to the default address.
            var url = GetWebSocketUriFromFile();
            if (url != null)
            {
                return url;
            }

            _logger.LogDebug("Couldn't get web socket Uri from {}. The default Uri will be used.", ServicesIniFileHandler.FileName);

            return GetDefaultWebSocketUri();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when getting web socket Uri from {}; the default Uri will be used", ServicesIniFileHandler.FileName);
            return GetDefaultWebSocketUri();
        }
    }

    /// <summary>
    ///     Returns new Uri with default value based on FennoNo Url.
    /// </summary>
    /// <returns> The new created Uri. </returns>
    private Uri GetDefaultWebSocketUri()
    {
        // For a base URL on host H, this gives scheme ws, host H, port 8090 and path
        // platform/messages. It also runs in the catch block of GetWebSocketUri, so an exception
        // here, such as a relative base URL, goes to that method's caller.
        var builder = new UriBuilder(new Uri(_fennonoUrl));
        builder.Scheme = "ws";
        builder.Port = 8090;
        builder.Path = "platform/messages";
        
        return builder.Uri;
    }

    /// <summary>
    ///     Extract an Uri from services.ini file.
    /// </summary>
    /// <returns> An Uri read from services.ini file. </returns>
    private Uri GetWebSocketUriFromFile()
    {
        string scheme = _servicesIniFileHandler[ServicesIniFileHandler.MessagesScheme];
        string hostname = _servicesIniFileHandler[ServicesIniFileHandler.MessagesHostname];
        string port = _servicesIniFileHandler[ServicesIniFileHandler.MessagesPort];
        string path = _servicesIniFileHandler[ServicesIniFileHandler.MessagesUrl];

        // Any missing value discards the whole file entry; the values are never mixed with
        // defaults.
        if (AnyEmptyValue(scheme, hostname, port, path, out var emptyParameter))
        {
            _logger.LogDebug("{} has empty value.", emptyParameter);
            return null;
        }

        var builder = new UriBuilder();
        builder.Scheme = scheme;
        builder.Host = hostname;
        // A non-numeric port throws here. GetWebSocketUri catches that and uses the default
        // address.
        builder.Port = Convert.ToInt32(port);
        builder.Path = path;

        return builder.Uri;
    }

    /// <summary>
    /// Checks in a fixed order and reports only the first empty value; with both port and url
    /// empty, emptyParameter is "port".
    /// </summary>
    private static bool AnyEmptyValue(string scheme, string hostname, string port, string url, out string emptyParameter)
    {
        if (string.IsNullOrEmpty(scheme))
        {
            emptyParameter = "scheme";
            return true;
        }
        if (string.IsNullOrEmpty(hostname))
        {
            emptyParameter = "hostname";
            return true;
        }
        if (string.IsNullOrEmpty(port))
        {
            emptyParameter = "port";
            return true;
        }
        if (string.IsNullOrEmpty(url))
        {
            emptyParameter = "url";
            return true;
        }

        emptyParameter = string.Empty;
        return false;
    }

}
