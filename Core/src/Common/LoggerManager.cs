using NLog;

namespace Core.Common;

/// <summary>
/// Holds the program-wide NLog logger and changes the level of every NLog rule at run time.
/// </summary>
public class LoggerManager
{
    public static Logger Global { get; } = LogManager.GetLogger("Global");

    public static LoggerManager Instance { get; } = new();

    public void UpdateLogLevel(LogLevel logLevel)
    {
        var configuration = LogManager.Configuration;
        if (configuration == null)
        {
            return;
        }

        foreach (var rule in configuration.LoggingRules)
        {
            rule.SetLoggingLevels(logLevel, LogLevel.Fatal);
        }

        LogManager.ReconfigExistingLoggers();
    }
}
