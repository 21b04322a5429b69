/*
 * Configures the web host. It registers the controllers from the assembly of PackageController, a
 * Firebird database built from the DB section, and singletons for package, server config and
 * terminal state. It also registers scoped terminal and installer services, plus the hello and
 * terminal-listener background services. Configure only routes requests to those controllers.
 */
using Core;
using Core.Controllers.Server;
using Core.Core;
using Core.Database;
using Core.Network.TerminalConnection;
using Core.Service;
using Core.WebSocket;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.EntityFrameworkCore.Firebird;
using Flurl.Http.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ralvirix.Core.Database;

namespace Ralvirix.Core
{
    public class Startup
    {
        private readonly IConfiguration _configuration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // AddApplicationPart lets the controllers in PackageController's assembly be
            // discovered and mapped.
            services.AddControllers().AddApplicationPart(typeof(PackageController).Assembly);

            // Without a DB section, Get returns null and the next statement throws a
            // NullReferenceException.
            var dbSettings = _configuration.GetSection("DB").Get<DatabaseSettings>()!;
            // A missing user or password becomes an empty string; pooling lets the many
            // short-lived contexts share connections.
            var connectionString = new FbConnectionStringBuilder
            {
                DataSource = dbSettings.DbServer,
                Database = dbSettings.DbName,
                UserID = dbSettings.DbUser ?? "",
                Password = dbSettings.DbPwd ?? "",
                Port = dbSettings.DbPort,
                Charset = FbCharset.Utf8.ToString(),
                ServerType = FbServerType.Default,
                Dialect = 3,
                PacketSize = 8192,
                Pooling = true
            }.ConnectionString;
            // One options object, built for RalvirixDatabaseContext, is shared by every context
            // the factory creates.
            services.AddSingleton<DbContextOptions>(new DbContextOptionsBuilder<RalvirixDatabaseContext>().UseFirebird(connectionString).Options);
            services.AddSingleton<BaseDbContextFactory, RalvirixDbContextFactory>();

            services.AddSingleton<FennoNoService>();
            services.AddSingleton<IFlurlClientFactory, PerBaseUrlFlurlClientFactory>();
            services.AddSingleton<PackageManager>();
            services.AddSingleton<ServerConfigStore>();
            services.AddSingleton<ServicesIniFileHandler>();
            services.AddSingleton<IWebSocketClient, WebSocketClient>();
            services.AddSingleton<TerminalRegister>();
            // OPT:ROOT falls back to an empty string when it is absent.
            services.AddSingleton<IServiceRegisterer>(provider => new ServiceRegisterer(
                _configuration["OPT:ROOT"] ?? "", provider.GetRequiredService<ILogger<ServiceRegisterer>>()));

            // Scoped, so each request and each Fire scope gets its own manager.
            services.AddScoped<ITerminalManager, ElraNoManager>();
            services.AddScoped<IPackageInstaller, PackageInstaller>();
            services.Configure<TerminalConfig>(_configuration.GetSection("Terminal"));

            // The host starts hosted services in registration order, so HelloService starts before
            // TerminalListener opens its port.
            services.AddHostedService<HelloService>();
            services.AddHostedService<TerminalListener>();
        }

        public void Configure(IApplicationBuilder app)
        {
            // UseRouting must come before UseEndpoints so the matched controller endpoint is known
            // when the request reaches it.
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
