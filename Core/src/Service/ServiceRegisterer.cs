/*
 * Registers or unregisters a service entry by launching a cli.bat script under a configured root,
 * passing a services:put or services:delete argument and waiting for the script to exit. With no
 * root, the script path stays empty and both calls return without doing anything. Launch, wait and
 * cancellation failures are logged as warnings and never reach the caller.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft.Extensions.Logging;

namespace Core.Service;

/// <summary>
/// Register service by starting a process with argument. If
/// <c>pathToRoot</c> is null then registration will be disable. This is for development purpose only.
/// </summary>
public class ServiceRegisterer : IServiceRegisterer
{
    /// <summary>
    /// Process file name: {pathToRoot}\bin\cli.bat
    /// </summary>
    private readonly string _phpCliLocation;

    private readonly ILogger<ServiceRegisterer> _logger;

    /// <summary>
    /// A null or empty root gives an empty path, which StartProcessAsync treats as the signal to
    /// skip every call.
    /// </summary>
    public ServiceRegisterer(string pathToRoot, ILogger<ServiceRegisterer> logger)
    {
        _logger = logger;
        _phpCliLocation = string.IsNullOrEmpty(pathToRoot) ? string.Empty : Path.Combine(pathToRoot, "bin", "cli.bat");
    }

    public async Task RegisterAsync(ServiceRegistration service, CancellationToken ct = default)
    {
        _logger.LogInformation("Service {} will be register", service.Reference);
        await StartProcessAsync("services:put " + GetServiceJson(service), ct);
    }

    public async Task UnregisterAsync(string reference, CancellationToken ct = default)
    {
        _logger.LogInformation("Service {} will be unregister", reference);
        await StartProcessAsync("services:delete " + reference, ct);
    }

    /// <summary>
    /// Cancelling ct ends the wait with an exception. That exception is caught and logged like any
    /// other failure, so callers see a normal return.
    /// </summary>
    private async Task StartProcessAsync(string arguments, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_phpCliLocation))
        {
            return;
        }

        _logger.LogDebug("Calling cli.bat with arguments {}", arguments);

        Process process = null;
        try
        {
            process = Process.Start(new ProcessStartInfo
            {
                FileName = _phpCliLocation,
                Arguments = arguments,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Process.Start can return null when no new process is started, and the wait is then
            // skipped.
            if (process != null)
            {
                await process.WaitForExitAsync(ct);
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to perform cli.bat command with arguments {}", arguments);
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Serializes enums by name and then wraps the JSON as a quoted, escaped string. For example,
    /// {"name":"X"} becomes "{\"name\":\"X\"}", so the whole object reaches cli.bat as one
    /// argument.
    /// </summary>
    private static string GetServiceJson(ServiceRegistration serviceRegistration)
        => JsonConvert.ToString(JsonConvert.SerializeObject(serviceRegistration, new StringEnumConverter()));
}
