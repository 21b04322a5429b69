/*
 * Runs Firebird upkeep tasks. Two tasks start the gfix utility from the configured server
 * directory, passing the stored user, password and database name. The third runs an EXECUTE BLOCK
 * inside a transaction on a context from the factory to refresh the statistics of every index.
 * Failures are logged as warnings and not rethrown, except for non-Firebird errors during the
 * statistics run, which propagate.
 */
using System.Diagnostics;
using Core.Common;
using Core.Database;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;

namespace Ralvirix.Core.Database
{
    public class DatabaseMaintenance
    {
        /// <summary>
        /// Loops over every row of RDB$INDICES and runs SET STATISTICS on each index by name
        /// through EXECUTE STATEMENT, so all indexes are covered without knowing their names in
        /// advance.
        /// </summary>
        private const string RecalculateIndexStatistics =
            "EXECUTE BLOCK AS declare variable index_name VARCHAR(31); BEGIN for select RDB$INDEX_NAME from RDB$INDICES into :index_name do execute statement 'SET statistics INDEX \"' || :index_name || '\";'; END";

        private readonly BaseDbContextFactory _databaseContextFactory;
        private readonly IDatabaseServerInfoProvider _databaseServerInfoProvider;

        public DatabaseMaintenance(BaseDbContextFactory databaseContextFactory,
            IDatabaseServerInfoProvider databaseServerInfoProvider)
        {
            _databaseContextFactory = databaseContextFactory;
            _databaseServerInfoProvider = databaseServerInfoProvider;
        }

        /// <summary>
        /// gfix -h 0 sets the sweep interval to zero, which turns off automatic sweeping.
        /// </summary>
        public async Task DisableAutomaticSweepingAsync(CancellationToken cancellationToken = default) =>
            await RunHousekeepingUtilityAsync("-h 0", cancellationToken);


        /// <summary>
        /// gfix -sweep starts a manual sweep that removes old record versions.
        /// </summary>
        public async Task ForceGarbageCollectionAsync(CancellationToken cancellationToken = default) =>
            await RunHousekeepingUtilityAsync("-sweep", cancellationToken);


        public async Task RecalculateIndexStatisticsAsync(CancellationToken cancellationToken = default)
        {
            using var dbContext = await _databaseContextFactory.AcquireDbContextAsync(cancellationToken);
            await using var transaction = await dbContext.Context.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                await dbContext.Context.Database.ExecuteSqlRawAsync(RecalculateIndexStatistics, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            catch (FbException e)
            {
                // Only a Firebird error rolls the transaction back and is swallowed; cancellation
                // and other exceptions leave the method.
                await transaction.RollbackAsync(cancellationToken);

                LoggerManager.Global.Warn(e, "Unable to recalculate index 'statistics'");
            }
        }

        private async Task RunHousekeepingUtilityAsync(string argument, CancellationToken cancellationToken = default)
        {
            Process? process = null;
            try
            {
                // User, password and database name go through CommandLineArgument.Quote, so spaces
                // or quotes in them stay inside one argument.
                process = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(_databaseServerInfoProvider.DatabaseServerPath, "gfix"),
                    Arguments = $"{argument} -user {CommandLineArgument.Quote(_databaseServerInfoProvider.DatabaseSettings.DbUser)} -pa {CommandLineArgument.Quote(_databaseServerInfoProvider.DatabaseSettings.DbPwd)} {CommandLineArgument.Quote(_databaseServerInfoProvider.DatabaseSettings.DbName)}",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // Process.Start may return null, so there is nothing to wait for then. The gfix
                // exit code is not read, so finishing at all counts as done.
                if (process != null)
                    await process.WaitForExitAsync(cancellationToken);
            }
            catch (Exception e)
            {
                // Start failures and a cancelled wait both end here as a warning, and the caller
                // sees a normal completion.
                LoggerManager.Global.Warn(e, $"Unable to perform gfix command with argument {argument}");
            }
            finally
            {
                process?.Dispose();
            }
        }
    }
}
