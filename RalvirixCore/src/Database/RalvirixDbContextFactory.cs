/*
 * Each CreateDbContext call returns a new RalvirixDatabaseContext. Every context is built from the
 * one options object given to the constructor, so the options are shared while the contexts are
 * not.
 */
using Core.Database;
using Microsoft.EntityFrameworkCore;

namespace Ralvirix.Core.Database
{
    public class RalvirixDbContextFactory : BaseDbContextFactory
    {

        private readonly DbContextOptions _options;

        public RalvirixDbContextFactory(DbContextOptions options)
        {
            _options = options;
        }
        
        public override BaseDbContext CreateDbContext()
        {
            return new RalvirixDatabaseContext(_options);
        }
    }
}
