/*
 * Registers a service, then later unregisters it by a reference string.
 */
namespace Core.Service;

public interface IServiceRegisterer
{
    Task RegisterAsync(ServiceRegistration service, CancellationToken ct = default);
    Task UnregisterAsync(string reference, CancellationToken ct = default);
}
