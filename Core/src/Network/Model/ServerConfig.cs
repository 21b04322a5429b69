#nullable disable

namespace Core.Network.Model;

/// <summary>
/// The server's configuration for this package, with the certificates fetched beside it.
/// </summary>
public class ServerConfig
{
    public string ServerCertificate { get; set; }
    public string ServerCertificateAuthority { get; set; }
    public LogLevelConfig LogLevel { get; set; }
    public License License { get; set; }
}

public class LogLevelConfig
{
    public FennoNoLogLevel? MinimumLevel { get; set; }
}
