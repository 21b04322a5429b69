/*
 * Install mode that ElraNo reads as a number: Full is 0, Binaries 1 and Configuration 2.
 */
namespace Ralvirix.Core
{
    public enum InstallationType
    {
        Full,
        Binaries,
        Configuration
    }
}
