/*
 * Forwards job start, release and finish events to a terminal, after looking the terminal up by id
 * through ITerminalManager. Each call opens its own TCP provider from the terminal and disposes it
 * when the method ends. Subclasses supply only the PJL command list that StartJobAsync returns
 * once the terminal has been notified. A missing terminal is handled differently by each method:
 * finishing returns false, releasing throws TerminalApiException with NoTerminal, and starting
 * throws NotSupportedException.
 */
using Core.Controllers.DTOs;
using Core.Database;
using Core.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using IniParser.Model.Configuration;
using IniParser.Parser;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Core;

public interface IJobManager
{
    public Task<bool> FinishJobAsync(string terminalId, int jobId, bool success);
    public Task ReleaseJobsAsync(string terminalId, JobReleaseInputDto jobRelease, CancellationToken ct = default);
    public Task<List<string>> StartJobAsync(string terminalId, int jobId, JobStartDto jobStart);
}

public abstract class JobManager : IJobManager
{
    private readonly ITerminalManager _terminalManager;

    protected JobManager(ITerminalManager terminalManager)
    {
        _terminalManager = terminalManager;
    }

    public async Task<bool> FinishJobAsync(string terminalId, int jobId, bool success)
    {
        var terminal = await _terminalManager.FindAsync(terminalId);
        if (terminal == null)
        {
            // The caller sees a missing terminal only as false; true means the finish notification
            // was sent without throwing.
            return false;
        }

        using var tcpProvider = terminal.GetTcpProvider();
        await tcpProvider.NotifyFinishJobAsync(jobId, success);
        return true;
    }

    public async Task ReleaseJobsAsync(string terminalId, JobReleaseInputDto jobRelease, CancellationToken ct = default)
    {
        var terminal = await _terminalManager.FindAsync(terminalId, ct);
        if (terminal is null)
        {
            throw new TerminalApiException(TerminalErrorResult.NoTerminal, $"Terminal not found (id ={terminalId})");
        }

        using var tcpProvider = terminal.GetTcpProvider();
        var result = await tcpProvider.SendReleaseRequestAsync(jobRelease, ct);
        // Any result other than Success is rethrown to the caller as a TerminalApiException built
        // from that result.
        if (result.Result != TerminalErrorResult.Success)
        {
            throw new TerminalApiException(result);
        }
    }

    protected abstract List<string> GetPjlCommands(int jobId, JobStartDto jobStart);

    public async Task<List<string>> StartJobAsync(string terminalId, int jobId, JobStartDto jobStart)
    {
        var terminal = await _terminalManager.FindAsync(terminalId);
        if (terminal is null)
        {
            throw new NotSupportedException();
        }

        using var tcpProvider = terminal.GetTcpProvider();
        // The notification comes before the commands are built, so if it throws, no commands are
        // returned.
        await tcpProvider.NotifyStartJobAsync(jobId, jobStart.User.Id, jobStart.Job.ExternalId);
        return GetPjlCommands(jobId, jobStart);
    }
}
