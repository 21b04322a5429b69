#nullable disable

namespace Core.Controllers.DTOs;

/// <summary>
/// Announces a connected terminal to the server.
/// </summary>
public class HelloDto
{
    public string Brand { get; set; }
    public CapabilitiesDto Capabilities { get; set; }
    public string Id { get; set; }
    public string IpAddress { get; set; }
    public int PrinterTerminalType { get; set; }
}
