/*
 * Server log levels from Trace, the lowest, to Critical; LogLevelConfig carries one as its
 * minimum.
 */
namespace Core.Network.Model;

public enum FennoNoLogLevel
{
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical
}
