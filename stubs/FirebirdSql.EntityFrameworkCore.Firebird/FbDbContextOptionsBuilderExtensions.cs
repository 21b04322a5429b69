// Stand-in for the EF Core Firebird provider (not served here): UseFirebird reads the Firebird
// connection string and keeps the data in an SQLite file at its Database path through EF Core's
// Sqlite provider. Firebird's own SQL does not run on it.
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FirebirdSql.EntityFrameworkCore.Firebird;

public static class FbDbContextOptionsBuilderExtensions
{
    public static DbContextOptionsBuilder UseFirebird(this DbContextOptionsBuilder optionsBuilder, string connectionString)
    {
        var database = new FbConnectionStringBuilder(connectionString).Database;
        return optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder { DataSource = database }.ConnectionString);
    }
}
