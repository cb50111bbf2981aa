/*
 * Enqueue helper that silently skips null items; value types are always enqueued.
 */
using System.Collections.Generic;

namespace Peldetix.Device.Driver.Lib.Extensions.Queue;

public static class Extension
{
    public static void EnqueueNZ<T>(this Queue<T> q, T o)
    {
        if (o != null)
            q.Enqueue(o);
    }
}
