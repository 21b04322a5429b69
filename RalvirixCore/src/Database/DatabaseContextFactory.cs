/*
 * Builds the context for the EF Core design-time tools without the application host. It reads the
 * "DB" section of appsettings.Development.json in the current working directory and connects to a
 * database.fdb file in that same directory, so the tools must be run from there.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.EntityFrameworkCore.Firebird;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace Ralvirix.Core.Database
{
    public class DatabaseContextFactory : IDesignTimeDbContextFactory<RalvirixDatabaseContext>
    {
        public RalvirixDatabaseContext CreateDbContext(string[] args)
        {
            // AddJsonFile is not marked optional, so a missing file makes Build throw.
            var config = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.Development.json"))
                .Build();

            // The DB section must exist; otherwise Get returns null and the reads below fail.
            var dbSettings = config.GetSection("DB").Get<DatabaseSettings>();

            // Only DbServer, DbPort, DbUser and DbPwd are used here; DbName is ignored in favour
            // of the fixed file path, and a null user or password becomes an empty string.
            var connectionStringBuilder = new FbConnectionStringBuilder
            {
                DataSource = dbSettings.DbServer,
                Database = Path.Combine(Directory.GetCurrentDirectory(), "database.fdb"),
                UserID = dbSettings.DbUser ?? "",
                Password = dbSettings.DbPwd ?? "",
                Port = dbSettings.DbPort,
                Charset = FbCharset.Utf8.ToString(),
                ServerType = FbServerType.Default,
                Dialect = 3,
                PacketSize = 8192,
                Pooling = true
            };

            var optionsBuilder = new DbContextOptionsBuilder<RalvirixDatabaseContext>();
            optionsBuilder.UseFirebird(connectionStringBuilder.ConnectionString);

            return new RalvirixDatabaseContext(optionsBuilder.Options);
        }
    }
}
