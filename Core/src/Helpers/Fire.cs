using Core.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Helpers;

/// <summary>
/// Runs a delegate in a new service scope; each parameter of the delegate is resolved from that scope.
/// </summary>
public static class Fire
{
    /// <summary>
    /// Runs in the background; a failure is only logged.
    /// </summary>
    public static void Forget(IServiceScopeFactory scopeFactory, Delegate action)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Wait(scopeFactory, action);
            }
            catch (Exception e)
            {
                LoggerManager.Global.Error(e, "Background task failed");
            }
        });
    }

    public static async Task Wait(IServiceScopeFactory scopeFactory, Delegate action)
    {
        await Wait<object?>(scopeFactory, action);
    }

    public static async Task<TResult> Wait<TResult>(IServiceScopeFactory scopeFactory, Delegate action)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var arguments = action.Method.GetParameters()
            .Select(parameter => scope.ServiceProvider.GetRequiredService(parameter.ParameterType))
            .ToArray();

        switch (action.DynamicInvoke(arguments))
        {
            case Task<TResult> resultTask:
                return await resultTask;
            case Task task:
                await task;
                return default!;
            case var result:
                return (TResult) result!;
        }
    }
}
