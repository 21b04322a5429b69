using Core.Controllers.DTOs;
using Core.Network;

namespace Core.Database.Model;

/// <summary>
/// A terminal of the package; each package derives its own type and says how to reach it.
/// </summary>
public abstract class Terminal
{
    public string Id { get; set; } = null!;

    public TerminalModel TerminalModel { get; set; } = null!;

    public CapabilitiesDto? Capabilities { get; set; }

    public TerminalState State { get; set; }

    public abstract TcpProvider? GetTcpProvider();

    /// <summary>
    /// The stored capabilities, or empty ones when the terminal never reported any.
    /// </summary>
    public CapabilitiesDto GetResolvedCapabilities() => Capabilities ?? new CapabilitiesDto();
}
