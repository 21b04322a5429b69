/*
 * EF Core context that keeps the shared model configured by BaseDbContext and adds ElraNo to it as
 * a type derived from Terminal. Because of this, both types are mapped in one inheritance
 * hierarchy.
 */
using Core.Database;
using Core.Database.Model;
using Microsoft.EntityFrameworkCore;

namespace Ralvirix.Core.Database
{
    public class RalvirixDatabaseContext : BaseDbContext
    {
        public RalvirixDatabaseContext(DbContextOptions options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<ElraNo>()
                .HasBaseType<Terminal>();
        }
    }
}
