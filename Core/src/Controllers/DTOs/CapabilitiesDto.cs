/*
 * Firmware version and build date a terminal reports; either may be null.
 */
namespace Core.Controllers.DTOs;

public class CapabilitiesDto
{
    public string? FwVersion { get; set; }
    public string? BuildDate { get; set; }
}
