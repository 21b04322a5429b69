/*
 * Plain data holder for a terminal's type, brand, API version, version string, build date and
 * own-HTTP-server flag.
 */
namespace Core.Core;

public class TerminalConfig
{
    public int TerminalType { get; set; }
    public string Brand { get; set; }
    public int ApiVersion { get; set; }
    public string Version { get; set; }
    public bool OwnHttpServer { get; set; }
    public string BuildDate { get; set; }
}
