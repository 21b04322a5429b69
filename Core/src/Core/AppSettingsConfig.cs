/*
 * Plain settings shapes: Map holds a From and To string, and Logging holds an optional default
 * Microsoft log level.
 */
#nullable disable

namespace Core.Core;

public class AppSettingsConfig
{
    public Map Map { get; set; }
    public Logging Logging { get; set; }
}

public class Map
{
    public string From { get; set; }

    public string To { get; set; }
}

public class Logging
{
    public LogLevelApp LogLevel { get; set; }
}

public class LogLevelApp
{
    public Microsoft.Extensions.Logging.LogLevel? Default { get; set; }
}
