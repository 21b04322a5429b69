/*
 * Mutable holder for the Firebird install directory and the connection settings, which
 * DatabaseMaintenance reads to locate gfix and build its arguments.
 */
namespace Ralvirix.Core.Database
{
    public interface IDatabaseServerInfoProvider
    {
        public string DatabaseServerPath { get; set; }
        public DatabaseSettings DatabaseSettings { get; set; }
    }

    public class DatabaseServerInfoProvider : IDatabaseServerInfoProvider
    {
        public string DatabaseServerPath { get; set; }
        public DatabaseSettings DatabaseSettings { get; set; }
    }
}
