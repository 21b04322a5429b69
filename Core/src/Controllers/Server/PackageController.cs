using Core.Core;
using Core.Database;
using Core.Database.Model;
using Core.Helpers;
using Core.WebSocket;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Core.Controllers.Server
{
	[Route("api/v2/[controller]")]
	[ApiController]
	public class PackageController : ControllerBase
	{
		private readonly PackageManager _packageManager;
		private readonly IServiceScopeFactory _scopeFactory;
		private readonly ILogger<PackageController> _logger;
		private readonly IWebSocketClient _webSocketClient;

		public PackageController(PackageManager packageManager, IWebSocketClient webSocketClient,
			ILogger<PackageController> logger, IServiceScopeFactory scopeFactory)
		{
			_webSocketClient = webSocketClient;
			_packageManager = packageManager;
			_scopeFactory = scopeFactory;
			_logger = logger;
		}

		// PUT: api/v2/Package
		/// <summary>
		/// Updates the current package to some other version.
		/// </summary>
		/// <param name="package"> The new package info. </param>
		/// <returns> 'ok' once the update has been started in the background. </returns>
		[HttpPut]
		public async Task<IActionResult> UpdatePackage([FromBody] Package package)
		{
			// The package is stored and awaited before any background work is queued, so storing
			// finishes first.
			await _packageManager.SetPackageAsync(package, CancellationToken.None);
			_webSocketClient.StartBackgroundTask(package.FennoNoUrl);
			// The scope factory is passed in rather than an installer from this request, because
			// the work outlives the request that started it.
			Fire.Forget(_scopeFactory, async (IPackageInstaller packageInstaller) => await packageInstaller.UpdateAsync());
			return Ok();
		}

		// POST: api/v2/Package
		[HttpPost]
		public async Task<IActionResult> InstallPackage([FromBody] Package package)
		{
			await _packageManager.SetPackageAsync(package, CancellationToken.None);
			_webSocketClient.StartBackgroundTask(package.FennoNoUrl);
			// This is the same sequence as UpdatePackage; only the installer call differs.
			Fire.Forget(_scopeFactory, async (IPackageInstaller packageInstaller) => await packageInstaller.InstallAsync());
			return Ok();
		}

		/// <summary>
		/// Maintenance endpoint of the embedded package. This method doesn't require any parameter, and returns
		/// nothing in case of success (200 Ok).
		/// </summary>
		/// <returns> Status 200 Ok. </returns>
		[HttpPost("maintenance")]
		public IActionResult PerformMaintenance()
		{
			return Ok();
		}

		[HttpPost("shutdown")]
		public async Task<IActionResult> Shutdown([FromServices] BaseDbContextFactory dbContextFactory)
		{
			using var dbContext = await dbContextFactory.AcquireDbContextAsync();
			// This drops the whole database. It still answers 200 when there was no database to
			// delete, because the boolean result is ignored.
			await dbContext.Context.Database.EnsureDeletedAsync();
			return Ok();
		}
	}
}
