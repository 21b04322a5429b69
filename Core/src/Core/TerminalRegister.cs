/*
 * Tracks terminal connections in two maps keyed by terminal id: waiting ones and active ones.
 * Callers add waiting connections, promote them with AddActiveTerminal, and a reset moves active
 * connections back to waiting with their Hello status cleared. Each map has its own semaphore;
 * methods touching both take the active lock first, then the waiting lock. Changes to either map
 * raise an event while the relevant lock is held, and status changes of active connections are
 * relayed as ActiveTerminalsStatusChanges.
 */
using Core.Network.Model;
using Core.Network.TerminalConnection;
using Microsoft.Extensions.Logging;

namespace Core.Core
{
	public delegate void ActiveTerminalsStatusChangedEventHandler(TerminalRegister sender);

	public delegate void WaitingTerminalsChangedEventHandler(TerminalRegister sender);

	public class TerminalRegister
	{
		private readonly ILogger<TerminalRegister> _logger;
		private readonly SemaphoreSlim _activeTerminalsLock = new SemaphoreSlim(1);

		private readonly Dictionary<string, TerminalConnection> _activeTerminals = new Dictionary<string, TerminalConnection>();

		private readonly SemaphoreSlim _waitingTerminalsLock = new SemaphoreSlim(1);

		private readonly Dictionary<string, TerminalConnection> _waitingTerminals = new Dictionary<string, TerminalConnection>();

		public TerminalRegister(ILogger<TerminalRegister> logger)
		{
			_logger = logger;
		}

		public event WaitingTerminalsChangedEventHandler? WaitingTerminalsChanges;

		public event ActiveTerminalsStatusChangedEventHandler? ActiveTerminalsStatusChanges;

		public async Task AddWaitingTerminals(IEnumerable<TerminalConnection> terminalConnections)
		{
			try
			{
				await _waitingTerminalsLock.WaitAsync();

				foreach (var terminalConnection in terminalConnections)
				{
					// A repeated id overwrites the earlier entry, so the last connection for an id
					// wins.
					_waitingTerminals[terminalConnection.TerminalId] = terminalConnection;
				}

				// Raised once per batch, even when the batch was empty.
				WaitingTerminalsChanges?.Invoke(this);
			}
			finally
			{
				_waitingTerminalsLock.Release();
			}
		}

		public async Task AddWaitingTerminal(TerminalConnection terminalConnection)
		{
			try
			{
				await _waitingTerminalsLock.WaitAsync();
				_waitingTerminals[terminalConnection.TerminalId] = terminalConnection;
				WaitingTerminalsChanges?.Invoke(this);
			}
			finally
			{
				_waitingTerminalsLock.Release();
			}
		}

		/// <summary>
		/// Returns the removed connections without raising WaitingTerminalsChanges.
		/// </summary>
		public async Task<TerminalConnection[]> ClearWaitingTerminalsAsync()
		{
			try
			{
				await _waitingTerminalsLock.WaitAsync();
				var snapshot = _waitingTerminals.Values.ToArray();
				_waitingTerminals.Clear();
				return snapshot;
			}
			finally
			{
				_waitingTerminalsLock.Release();
			}
		}

		/// <summary>
		/// The connection is not removed from the waiting map here, so an id can sit in both maps.
		/// </summary>
		public async Task AddActiveTerminal(TerminalConnection newActiveTerminal)
		{
			try
			{
				_logger.LogInformation("Adding active terminal: {}", newActiveTerminal.TerminalId);
				await _activeTerminalsLock.WaitAsync();

				_activeTerminals[newActiveTerminal.TerminalId] = newActiveTerminal;

				// Subscribed once, however often the terminal becomes active again.
				newActiveTerminal.TerminalStatusChanged -= OnTerminalStatusChanged;
				newActiveTerminal.TerminalStatusChanged += OnTerminalStatusChanged;
				ActiveTerminalsStatusChanges?.Invoke(this);
			}
			finally
			{
				_activeTerminalsLock.Release();
			}
		}

		private void OnTerminalStatusChanged(TerminalConnection sender)
		{
			ActiveTerminalsStatusChanges?.Invoke(this);
		}

		public async Task<TerminalConnection?> GetTerminalAsync(string id)
		{
			try
			{
				await _activeTerminalsLock.WaitAsync();
				await _waitingTerminalsLock.WaitAsync();

				// Waiting entries are checked first, so an id present in both maps resolves to its
				// waiting connection.
				if (_waitingTerminals.TryGetValue(id, out var terminalConnection)) return terminalConnection;
				if (_activeTerminals.TryGetValue(id, out var connection)) return connection;
			}
			finally
			{
				_activeTerminalsLock.Release();
				_waitingTerminalsLock.Release();
			}

			return null;
		}

		public async Task<Dictionary<string, TerminalConnection>> GetActiveTerminals()
		{
			try
			{
				await _activeTerminalsLock.WaitAsync();
				// Returns a copied dictionary, so callers can iterate without the lock; the
				// connection objects themselves are shared.
				return _activeTerminals.ToDictionary(pair => pair.Key, pair => pair.Value);
			}
			finally
			{
				_activeTerminalsLock.Release();
			}
		}

		/// <summary>
		/// Removes the id from both maps and raises no event.
		/// </summary>
		public async Task RemoveTerminalAsync(string terminalId)
		{
			try
			{
				await _activeTerminalsLock.WaitAsync();
				await _waitingTerminalsLock.WaitAsync();

				_waitingTerminals.Remove(terminalId);
				_activeTerminals.Remove(terminalId);
			}
			finally
			{
				_activeTerminalsLock.Release();
				_waitingTerminalsLock.Release();
			}
		}

		public async Task ResetActiveTerminals()
		{
			try
			{
				await _activeTerminalsLock.WaitAsync();
				await _waitingTerminalsLock.WaitAsync();

				foreach (var terminalConnection in _activeTerminals.Values)
				{
					// Hello becomes Unknown and Heartbeat Success, so the connection starts over
					// as if freshly waiting.
					terminalConnection.ConnectionStatus.Hello = HelloResultResult.Unknown;
					terminalConnection.ConnectionStatus.Heartbeat = HeartbeatResultResult.Success;
					_waitingTerminals[terminalConnection.TerminalId] = terminalConnection;
				}

				_activeTerminals.Clear();
				WaitingTerminalsChanges?.Invoke(this);
			}
			finally
			{
				_activeTerminalsLock.Release();
				_waitingTerminalsLock.Release();
			}
		}

		/// <summary>
		/// Only active connections are moved; an id that is only waiting or unknown is logged and
		/// left as is.
		/// </summary>
		public async Task ResetTerminal(string id)
		{
			try
			{
				await _activeTerminalsLock.WaitAsync();
				await _waitingTerminalsLock.WaitAsync();

				if (_activeTerminals.TryGetValue(id, out var terminal))
				{
					terminal.ConnectionStatus.Hello = HelloResultResult.Unknown;
					terminal.ConnectionStatus.Heartbeat = HeartbeatResultResult.Success;
					_waitingTerminals[terminal.TerminalId] = terminal;
					_activeTerminals.Remove(id);
					WaitingTerminalsChanges?.Invoke(this);
					return;
				}

				_logger.LogInformation("Terminal {} not found. Reset will be ignored.", id);
			}
			finally
			{
				_activeTerminalsLock.Release();
				_waitingTerminalsLock.Release();
			}
		}

		public bool IsTerminalActive(string id)
		{
			try
			{
				// Blocks the calling thread with Wait instead of awaiting, unlike the other
				// methods.
				_activeTerminalsLock.Wait();
				return _activeTerminals.ContainsKey(id);
			}
			finally
			{
				_activeTerminalsLock.Release();
			}
		}
	}
}
