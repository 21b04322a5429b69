/*
 * Pairs capabilities, which must be set before use, with initially empty log lines.
 */
namespace Core.Controllers.DTOs;

public class CreateTerminalOutputDto
{
    public CapabilitiesDto Capabilities { get; set; } = null!;
    public List<string> Log { get; set; } = new();
}
