/*
 * Bit flags: None is no flag set, and EnableJavaInstallerDevMode is bit 1.
 */
namespace Ralvirix.Core
{
    [Flags]
    public enum CustomOptions
    {
        None = 0,
        EnableJavaInstallerDevMode = 1
    }
}
