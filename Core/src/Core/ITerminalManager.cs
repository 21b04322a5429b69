/*
 * Registered per scope; TerminalListener resolves it through Fire.Wait and closes the connection
 * of any terminal whose id FindAsync returns null for.
 */
using Core.Database.Model;
using Core.Network.Model;

namespace Core.Core;

public interface ITerminalManager
{
    Task<Terminal?> FindAsync(string terminalId, CancellationToken ct = default);
    Task ResetAsync(string terminalId, CancellationToken ct = default);
    Task ResetAllAsync(CancellationToken ct);
    Task<List<string>> DeleteAsync(string terminalId, CancellationToken ct);
    Task UpdateLicenseAsync(License license);
}
