/*
 * Keeps the stored record of each terminal in step with the device it describes.
 * CreateOrUpdateAsync loads or builds a Terminal, has the subclass install the embedded package,
 * reads capabilities for new terminals, then SetupTerminal sends package info, saves the record
 * and asks the device to reconfigure. Lookups, deletion, resets and license pushes all read
 * terminals through short-lived contexts from _dbContextFactory and talk to devices through a TCP
 * provider disposed after each use. Every message logged through Logger is also kept in one list,
 * which most public methods return or attach to an InstallationException.
 */
using System.Net;
using System.Net.Sockets;
using Core.Controllers.DTOs;
using Core.Database;
using Core.Database.Model;
using Core.Network;
using Core.Network.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Core.Core
{
	public abstract class TerminalManager : ITerminalManager
	{
		protected readonly BaseDbContextFactory _dbContextFactory;
		protected readonly LoggerWrapper Logger;
		protected readonly PackageManager _packageManager;
		protected readonly IServiceScopeFactory _scopeFactory;

		protected TerminalManager(BaseDbContextFactory dbContextFactory, ILogger<TerminalManager> logger, PackageManager packageManager, IServiceScopeFactory scopeFactory)
		{
			_dbContextFactory = dbContextFactory;
			Logger = new LoggerWrapper(logger);
			_packageManager = packageManager;
			_scopeFactory = scopeFactory;
		}

		/// <summary>
		/// For a new terminal lastTerminalModel arrives as null; for an existing one it is the
		/// model that was replaced.
		/// </summary>
		protected abstract Task<bool> InstallTerminalPackageAsync(Terminal terminal, TerminalModel lastTerminalModel, CancellationToken ct);

		protected abstract Terminal CreateTerminal(string id, TerminalModel terminalModel);

		protected abstract Task<bool> UninstallTerminalPackageAsync(Terminal terminal, CancellationToken ct);

		public async Task<CreateTerminalOutputDto> CreateOrUpdateAsync(string id, TerminalModel terminalModel, CancellationToken ct)
		{
			// FindAsync uses its own context, so the returned entity is detached and later saved
			// with Add or Update in a fresh context.
			var terminal = await FindAsync(id, ct);
			TerminalModel? lastTerminalModel = null;
			var newTerminal = terminal == null;

			if (newTerminal)
			{
				Logger.LogInformation("Terminal {} not found; it will be created", id);
				terminal = CreateTerminal(id, terminalModel);
			}
			else
			{
				Logger.LogInformation("Terminal {} found; it will be reconfigured", id);
				lastTerminalModel = terminal!.TerminalModel;
				terminal.TerminalModel = terminalModel;
			}

			// Install runs before any save, so a failed install throws without storing anything,
			// and a new terminal never gets a record.
			if (!await InstallTerminalPackageAsync(terminal, lastTerminalModel!, ct))
			{
				throw new InstallationException("The embedded package couldn't be installed", Logger.GetLogRecorded());
			}

			// Capabilities are read only once, when the terminal is first created; reconfiguring
			// keeps the stored ones.
			if (newTerminal) terminal.Capabilities = await GetCapabilitiesAsync(terminal, ct);

			await SetupTerminal(terminal, newTerminal, ct);
			return new CreateTerminalOutputDto
			{
				Capabilities = terminal.GetResolvedCapabilities(),
				Log = Logger.GetLogRecorded()
			};
		}

		private async Task<CapabilitiesDto> GetCapabilitiesAsync(Terminal terminal, CancellationToken ct)
		{
			try
			{
				using var tcpProvider = terminal.GetTcpProvider();
				return await tcpProvider.GetCapabilities(ct);
			}
			catch (Exception e)
			{
				Logger.LogError(e, "Terminal {} could not return capabilities.", terminal.Id);
				throw new InstallationException("Capabilities could not be detected.", Logger.GetLogRecorded());
			}
		}

		/// <summary>
		/// State is set in memory and then persisted, so callers see Initialized or
		/// InitializationFailed in the record.
		/// </summary>
		private async Task SetupTerminal(Terminal terminal, bool newTerminal, CancellationToken ct)
		{
			var terminalAddress = terminal.TerminalModel.PrinterAddress;
			Logger.LogInformation("Initializing Terminal {} with IP {}", terminal.Id, terminalAddress);

			var tcpProvider = terminal.GetTcpProvider();
			try
			{
				try
				{
					await tcpProvider.SendPackageInfoAsync(_packageManager, ct);
					terminal.State = TerminalState.Initialized;
				}
				catch (Exception e)
				{
					terminal.State = TerminalState.InitializationFailed;
					Logger.LogWarning(e, "Terminal {} initialization failed", terminal.Id);
					// The finally below still runs before this return, so the failed state is
					// saved, but reconfiguration is skipped.
					return;
				}
				finally
				{
					// store the terminal, even if communication fails.
					using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
					if (newTerminal) dbContext.Context.Add(terminal);
					else dbContext.Context.Update(terminal);
					await dbContext.Context.SaveChangesAsync(ct);
				}

				try
				{
					await tcpProvider.ReconfigureAsync(ct);
				}
				catch (Exception e)
				{
					Logger.LogWarning(e, "Terminal {} reconfiguration failed", terminal.Id);
					terminal.State = TerminalState.InitializationFailed;
					// The record was already saved above as Initialized; this second save
					// overwrites it with the failed state.
					using var unsuccessfulDbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
					unsuccessfulDbContext.Context.Update(terminal);
					await unsuccessfulDbContext.Context.SaveChangesAsync(ct);
				}
			}
			finally
			{
				tcpProvider.Dispose();
			}
		}

		/// <summary>
		/// The row is removed before uninstalling, so an uninstall failure leaves no record behind;
		/// either way the log is returned instead of thrown.
		/// </summary>
		public async Task<List<string>> DeleteAsync(string terminalId, CancellationToken ct)
		{
			var terminal = await FindAsync(terminalId, ct);
			if (terminal == null)
			{
				Logger.LogError("Terminal with id {} was not found; uninstallation failed", terminalId);
				return Logger.GetLogRecorded();
			}

			using (var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct))
			{
				dbContext.Context.Terminals.Remove(terminal);
				await dbContext.Context.SaveChangesAsync(ct);
			}

			if (!await UninstallTerminalPackageAsync(terminal, ct))
			{
				Logger.LogInformation("The embedded package couldn't be uninstalled");
				return Logger.GetLogRecorded();
			}

			return Logger.GetLogRecorded();
		}

		public async Task ResetAsync(string terminalId, CancellationToken ct = default)
		{
			Logger.LogInformation("BeforeWait");
			var terminal = await FindAsync(terminalId, ct);
			Logger.LogInformation("AfterWait");
			await SetupTerminal(terminal!, false, ct);
		}

		public async Task ResetAllAsync(CancellationToken ct)
		{
			using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
			// Only ids are read here; each reset is run through Fire.Wait with an ITerminalManager
			// resolved from _scopeFactory, and the outer context stays held until all of them
			// finish.
			await Task.WhenAll(dbContext.Context.Terminals
				.Select(terminal => terminal.Id)
				.AsEnumerable()
				.Select(terminalId => Helpers.Fire.Wait(_scopeFactory, async (ITerminalManager terminalManager) => await terminalManager.ResetAsync(terminalId, ct))));
		}

		public async Task<Terminal?> FindAsync(string terminalId, CancellationToken ct = default)
		{
			using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
			return await dbContext.Context.Terminals
				.Include(x => x.TerminalModel.SnmpProfile)
				.Include(x => x.TerminalModel.Smtp)
				.Where(x => x.Id == terminalId)
				.FirstOrDefaultAsync(ct);
		}

		public async Task<Terminal?> FindByAddressAsync(string terminalAddress, CancellationToken ct)
		{
			var terminal = (await GetAllAsync(ct))
				.FirstOrDefault(terminal =>
				{
					if (terminal.TerminalModel.PrinterAddress == terminalAddress)
					{
						return true;
					}
					
					// A stored name that does not resolve is skipped.
					try
					{
						// Dns.GetHostAddresses is synchronous and runs once per terminal until a
						// match is found.
						var dnsHost = Dns.GetHostAddresses(terminal.TerminalModel.PrinterAddress);
						return dnsHost.Any(ipAddress => ipAddress.MapToIPv4().ToString() == terminalAddress);
					}
					catch (SocketException)
					{
						return false;
					}
				});
			
			return terminal;
		}

		public async Task<List<Terminal>> GetAllAsync(CancellationToken ct)
		{
			using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
			return await dbContext.Context.Terminals
				.Include(x => x.TerminalModel.SnmpProfile)
				.Include(x => x.TerminalModel.Smtp)
				.ToListAsync(ct);
		}

		public async Task UpdateLicenseAsync(License license)
		{
			var terminals = await GetAllAsync(CancellationToken.None);
			Logger.LogDebug("Updating license for {} terminals", terminals.Count);

			// Terminals are updated in parallel; a failure is logged for that terminal only and
			// the overall task still completes.
			await Task.WhenAll(terminals.Select(async terminal =>
			{
				Logger.LogDebug("Updating license for terminal #{}", terminal.Id);
				try
				{
					using var provider = terminal.GetTcpProvider();
					await provider.UpdateLicenseAsync(license);
				}
				catch (Exception e)
				{
					Logger.LogWarning(e, "Could not update license for terminal #{}", terminal.Id);
				}
			}));
		}

		/// <summary>
		/// Forwards everything to the wrapped logger while keeping each formatted message in a list
		/// for callers.
		/// </summary>
		protected class LoggerWrapper : ILogger
		{
			private readonly ILogger _origin;
			private readonly List<string> _logRecorded = new List<string>();

			public LoggerWrapper(ILogger origin)
			{
				_origin = origin;
			}

			public IDisposable BeginScope<TState>(TState state)
			{
				return _origin.BeginScope(state);
			}

			public bool IsEnabled(LogLevel logLevel)
			{
				return _origin.IsEnabled(logLevel);
			}

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
			{
				// Messages are recorded before and regardless of IsEnabled, so debug lines appear
				// in the returned log even when the wrapped logger drops them.
				_logRecorded.Add(formatter.Invoke(state, exception));
				_origin.Log(logLevel, eventId, state, exception, formatter);
			}

			public List<string> GetLogRecorded()
			{
				// The live list is returned, so later log calls keep appending to lists already
				// handed out.
				return _logRecorded;
			}
		}
	}
}
