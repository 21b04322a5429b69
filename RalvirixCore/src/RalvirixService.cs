/*
 * The base class runs the host, and these overrides supply the Startup type and create the
 * database before use.
 */
using Core.Database;
using Core.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Options = Core.Application.Options;

namespace Ralvirix.Core
{
    public class RalvirixService : FennoNoServiceBase
    {
        public RalvirixService(IConfiguration configuration, Options options) : base(configuration, options)
        {
        }

        /// <summary>
        /// EnsureCreatedAsync creates the database and its schema when they are absent and leaves
        /// an existing schema unchanged; the holder disposes the context afterwards.
        /// </summary>
        protected override async Task SetupDatabaseAsync(IServiceProvider serviceProvider)
        {
            using var dbContext = await serviceProvider.GetRequiredService<BaseDbContextFactory>().AcquireDbContextAsync();
            await dbContext.Context.Database.EnsureCreatedAsync();
        }

        protected override Type GetStartup() => typeof(Startup);
    }
}
