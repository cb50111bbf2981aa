/*
 * Starts work that nobody awaits. A failure is logged under the given name instead of being lost
 * as an unobserved task exception.
 */
using Microsoft.Extensions.Logging;

namespace Peldetix.Common.Async;

public static class AsyncHelpers
{
    public static void FireAndForget(string name, ILogger logger, Func<Task> action)
    {
        _ = RunAsync(name, logger, action);
    }

    private static async Task RunAsync(string name, ILogger logger, Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Unable to {Name}.", name);
        }
    }
}
