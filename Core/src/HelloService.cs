/*
 * Runs two background loops for the life of the host, both built on the shared TerminalRegister.
 * The hello loop takes the terminals waiting in the register and sends them in one batch through
 * FennoNoService.HelloAsync. By each answer it makes a terminal active, deletes it and closes its
 * connection, or puts it back to wait. The heartbeat loop regularly reports the status of every
 * active terminal and resets, through the register, those the server rejects. Both loops wake on
 * register events and stop through one linked cancellation source that StartAsync creates and
 * StopAsync cancels.
 */
using Core.Controllers.DTOs;
using Core.Core;
using Core.Database.Model;
using Core.Helpers;
using Core.Network.Model;
using Core.Network.TerminalConnection;
using Flurl.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Nito.AsyncEx;
using Polly;

namespace Core;

public class HelloService : IHostedService
{
    private readonly ILogger<HelloService> _logger;
    private readonly FennoNoService _fennoNoService;
    private readonly TerminalRegister _terminalRegister;
    private readonly TerminalConfig _terminalConfig;
    private readonly IServiceScopeFactory _scopeFactory;

    private Task? _heartBeatWork;
    private Task? _helloWork;
    private CancellationTokenSource? _cts;

    public HelloService(ILogger<HelloService> logger, FennoNoService fennoNoService, TerminalRegister terminalRegister, IOptions<TerminalConfig> terminalConfigOptions, IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _fennoNoService = fennoNoService;
        _terminalRegister = terminalRegister;
        // Throws NullReferenceException when the options object or its Value is null, so a missing
        // TerminalConfig fails at construction rather than inside a loop.
        _terminalConfig = terminalConfigOptions?.Value ?? throw new NullReferenceException(nameof(terminalConfigOptions));
        _scopeFactory = scopeFactory;
    }


    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("HelloService | Starting Service. Aborted: {}", cancellationToken.IsCancellationRequested);

        // Linking the sources lets either the host's token or StopAsync cancel both loops through
        // one token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); // No task should continue running after cancellation, but I'm afraid of https://github.com/dotnet/runtime/issues/36063 and similar issues

        // Both loops start on the thread pool and StartAsync returns at once; the tasks are kept
        // so StopAsync can await them.
        _heartBeatWork = Task.Run(async () => await HeartBeatWork(_cts.Token), _cts.Token);
        _helloWork = Task.Run(async () => await HelloWork(_cts.Token), _cts.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("HelloService | Stopping Service. Gratefully: {}", cancellationToken.IsCancellationRequested);
        
        if (_heartBeatWork == null && _helloWork == null)
        {
            // Nothing to stop, nothing to clean up
            return;
        }
        
        _cts!.Cancel(); // Cancel our internal cts. At this point it's possible that casted Cancel to local cancellation is not required.
        // Waits for both loops to end, or until the host gives up waiting.
        await Task.WhenAny(Task.WhenAll(_heartBeatWork!, _helloWork!), Task.Delay(-1, cancellationToken));
    }

    /// <summary>
    /// Batches waiting terminals into one hello request, applies the server's answer to each, and
    /// loops until cancelled.
    /// </summary>
    private async Task HelloWork(CancellationToken ctsToken)
    {
        // Auto-reset event: several register changes before a wait collapse into one wake-up, and
        // each WaitAsync consumes the signal.
        AsyncAutoResetEvent waitingTerminalsChanged = new();
        _terminalRegister.WaitingTerminalsChanges += (_) => { waitingTerminalsChanged.Set(); };

        try
        {
            _logger.LogInformation("Starting Hello Thread");

            while (!ctsToken.IsCancellationRequested)
            {
                await waitingTerminalsChanged.WaitAsync(ctsToken);

                // The half-second pause lets more terminals register and join the same batch; e.g.
                // three terminals connecting within 500 ms go out in one request.
                await Task.Delay(500, ctsToken);

                if (ctsToken.IsCancellationRequested) // Our thread only gets extra delay to catch up, after awaiting any extra events. No extra work to do after that.
                {
                    return;
                }

                // Takes and empties the waiting list, so any terminal not moved below must be
                // added back explicitly.
                var waitingTerminals = await _terminalRegister.ClearWaitingTerminalsAsync();
                if (waitingTerminals == null || waitingTerminals.Length == 0)
                {
                    continue;
                }


                var retry = false;


                // Keyed by terminal id to match responses; ToDictionary throws on a duplicate id,
                // outside the inner handlers. Entries are removed as they are handled, so whatever
                // remains is what a failure re-queues.
                var terminalConnections = waitingTerminals.ToDictionary(connection => connection.TerminalId);

                // The DTOs for the batch are built concurrently, each looking its terminal up
                // through an ITerminalManager; firmware version and build date come from
                // TerminalConfig, not from the terminal.
                var hello = await Task.WhenAll(waitingTerminals.Select(registration => Fire.Wait<HelloDto>(_scopeFactory, async (ITerminalManager terminalManager) =>
                {
                    var terminal = await terminalManager.FindAsync(registration.TerminalId, ctsToken);

                    var helloDto = new HelloDto
                    {
                        Brand = _terminalConfig.Brand,
                        Capabilities = terminal.GetResolvedCapabilities(),
                        Id = terminal.Id,
                        IpAddress = terminal.TerminalModel.PrinterAddress,
                        PrinterTerminalType = _terminalConfig.TerminalType
                    };
                    // Extension point - this is the exact place to initialize terminal specific properties
                    helloDto.Capabilities.FwVersion = _terminalConfig.Version;
                    helloDto.Capabilities.BuildDate = _terminalConfig.BuildDate;
                    return helloDto;
                })));
                try
                {
                    // In FennoNoService this request carries a bearer token and has no retry
                    // policy, so its failures land in the handlers below.
                    var helloResponses = await _fennoNoService.HelloAsync(hello, ctsToken);

                    foreach (var helloResponse in helloResponses)
                    {
                        // Responses for ids not in this batch are logged and skipped.
                        if (!terminalConnections.TryGetValue(helloResponse.Id, out var terminalConnection))
                        {
                            _logger.LogWarning("Terminal with id: " + helloResponse.Id + " was not found in TerminalConnections");
                            continue;
                        }

                        // Reporting the status to the device can fail once its connection has
                        // closed; that is only logged, so the result is still applied in the
                        // switch below.
                        try
                        {
                            terminalConnection.ConnectionStatus.Hello = helloResponse.Result.Result;
                            await terminalConnection.ReportConnectionStatus();
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "The hello message was not delivered to the printer; is the connection closed?");
                        }

                        // Success makes the terminal active; InvalidConfiguration deletes its
                        // stored record and closes the connection; any other result re-queues it
                        // and marks the batch for a delayed retry.
                        switch (helloResponse.Result.Result)
                        {
                            case HelloResultResult.Success:
                                await _terminalRegister.AddActiveTerminal(terminalConnection);
                                break;
                            case HelloResultResult.InvalidConfiguration:
                                await Fire.Wait(_scopeFactory, async (ITerminalManager terminalManager) =>
                                {
                                    await terminalManager.DeleteAsync(terminalConnection.TerminalId, ctsToken);
                                });
                                await terminalConnection.CloseAsync();
                                break;
                            default:
                                retry = true;
                                await _terminalRegister.AddWaitingTerminal(terminalConnection);
                                break;
                        }

                        // Removing handled ids keeps a later exception from re-queuing terminals
                        // already moved.
                        terminalConnections.Remove(helloResponse.Id);
                    }
                }
                catch (FlurlHttpException he)
                {
                    // A request cancelled by the stop is rethrown as TaskCanceledException so the
                    // outer handler ends the loop; a timeout is retried like any other failure.
                    if (he.InnerException is TaskCanceledException && ctsToken.IsCancellationRequested)
                    {
                        throw he.InnerException;
                    }

                    _logger.LogWarning(he, "HelloService | Hello Call threw an exception.");
                    retry = true;
                    // Re-queues only terminals still in the dictionary, that is, those whose
                    // response was not yet processed.
                    await _terminalRegister.AddWaitingTerminals(terminalConnections.Values);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error sending hello to server");
                    retry = true;
                    // On any other error the terminals of the batch not yet handled are re-queued.
                    await _terminalRegister.AddWaitingTerminals(terminalConnections.Values);
                }

                // Without a retry the loop goes back to waiting for new registrations.
                if (!retry)
                {
                    continue;
                }

                // After a failure or a non-final result, waits five seconds and then signals
                // itself, so re-queued terminals are tried again even if nothing new registers.
                await Task.Delay(5000, ctsToken);
                waitingTerminalsChanged.Set();
            }
        }
        catch (TaskCanceledException tce) // Thrown on task that has already been cancelled
        {
            // Task.Delay throws TaskCanceledException when the token fires; if the stop caused it
            // the loop returns quietly, otherwise the error is logged and rethrown, ending the
            // task with it.
            if (ctsToken.IsCancellationRequested)
            {
                _logger.LogInformation("Hello | Heartbeat thread has been canceled.");
                return;
            }

            // No point in throwing TaskCancelledException because we don't have continuation
            _logger.LogError(tce, "HelloService | Hello thread has been unexpectedly canceled.");
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception in Hello Thread");
            throw;
        }
        finally
        {
            _logger.LogDebug("Hello Thread finished");
        }
    }

    /// <summary>
    /// Sends one heartbeat for all active terminals every 30 seconds, or sooner when the register
    /// reports a status change.
    /// </summary>
    private async Task HeartBeatWork(CancellationToken ctsToken)
    {
        // Manual-reset event: it stays set until Reset, so IsSet after the wait tells whether a
        // change, rather than the 30-second timer, woke the loop.
        AsyncManualResetEvent activeTerminalsStatusChanged = new();
        _terminalRegister.ActiveTerminalsStatusChanges += (_) => { activeTerminalsStatusChanged.Set(); };

        try
        {
            _logger.LogInformation("Starting Heartbeat Thread");

            while (!ctsToken.IsCancellationRequested)
            {
                // WhenAny does not throw when its tasks are cancelled; a stop is noticed by later
                // awaits on the token or by the loop condition.
                await Task.WhenAny(Task.Delay(30000, ctsToken), activeTerminalsStatusChanged.WaitAsync(ctsToken));
                var stateChanged = activeTerminalsStatusChanged.IsSet;
                // Very first thing to do, so if something unexpected is thrown, we don't sleep extra.
                activeTerminalsStatusChanged.Reset();

                // A null or empty set skips straight back to waiting.
                var activeTerminals = await _terminalRegister.GetActiveTerminals();

                if (activeTerminals == null || !activeTerminals.Any())
                {
                    continue;
                }

                // Heartbeat
                var heartBeat = activeTerminals.Values.Select(terminalConnection => new HeartBeatDto
                {
                    Id = terminalConnection.TerminalId,
                    Status = new HeartBeatDto.StatusDto
                    {
                        Idle = terminalConnection.TerminalStatus.Idle, //Value can come from double-trust (internal + external) or from terminal itself.
                        InteractiveUserId = terminalConnection.TerminalStatus.UserId, //Value can come from double-trust (internal + external) or from terminal itself.
                        Jobs = terminalConnection.TerminalStatus.Jobs
                    }
                }).ToList();

                try
                {
                    // HeartBeatAsync retries timeouts itself: up to six tries of 10 s with 5 s
                    // pauses, about 85 s in the worst case. Other HTTP errors reach the handler
                    // below.
                    var heartBeatResponse = await _fennoNoService.HeartBeatAsync(heartBeat, ctsToken);

                    foreach (var response in heartBeatResponse)
                    {
                        // The indexer requires every id in the response to be an active terminal
                        // of this round; the result is stored before it is reported.
                        activeTerminals[response.Id].ConnectionStatus.Heartbeat = response.Result;
                        // As with hello, a closed connection must not end the heartbeats of the others.
                        try
                        {
                            await activeTerminals[response.Id].ReportConnectionStatus();
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "The heartbeat status was not delivered to the printer; is the connection closed?");
                        }

                        // Any result other than Success resets that terminal in the register.
                        if (response.Result != HeartbeatResultResult.Success)
                        {
                            await _terminalRegister.ResetTerminal(response.Id);
                            continue;
                        }
                    }
                }
                catch (FlurlHttpException fe)
                {
                    _logger.LogWarning(fe, "HelloService | HeartBeat Call threw an exception");
                    // When the whole call fails, every active terminal is reset.
                    await _terminalRegister.ResetActiveTerminals();
                }

                // After a change-triggered round, waits three seconds so a burst of status changes
                // yields one heartbeat rather than many.
                if (stateChanged)
                {
                    await Task.Delay(3000, ctsToken); //Delay to except large tide of state-changes/heartbeats and after state update.
                }
            }
        }
        catch (TaskCanceledException tce) // Thrown on task that has already been cancelled
        {
            // Cancellation from the stop ends the loop quietly; any other cancellation is logged
            // and rethrown.
            if (ctsToken.IsCancellationRequested)
            {
                _logger.LogInformation("HelloService | Heartbeat thread has been canceled.");
                return;
            }

            _logger.LogError(tce, "HelloService | Heartbeat thread has been unexpectedly canceled.");
            // No point in throwing TaskCancelledException because we don't have continuation		
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception in HeartBeat Thread");
            throw;
        }
        finally
        {
            _logger.LogDebug("HeartBeat Thread finished");
        }
    }
}
