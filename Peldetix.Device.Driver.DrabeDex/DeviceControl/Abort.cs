/*
 * Defines a two-value Abort result: No or isFail.
 */
using System.Collections.Concurrent;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public enum Abort
    {
        No, isFail
    }

}
