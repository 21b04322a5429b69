namespace Core.Application;

/// <summary>
/// Settings of section OPT.
/// </summary>
public class Options
{
    public int Port { get; set; }

    public bool Debug { get; set; }

    public bool IsDebug() => Debug;
}
