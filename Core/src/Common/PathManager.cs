namespace Core.Common;

/// <summary>
/// Folders of the server's install; the start sets them from its settings.
/// </summary>
public static class PathManager
{
    /// <summary>
    /// Folder that holds services.ini; the program's folder unless OPT:DATA names another.
    /// </summary>
    public static string PathToFennonoData { get; set; } = AppContext.BaseDirectory;
}
