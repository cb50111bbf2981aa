using Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.MeasurementMethod.MagneticBalance.Report;

/// <summary>
/// Options for the thermal printout of magnetic balance results.
/// </summary>
internal class MbPrintViewParameters
{
    /// <summary>
    /// Prints voltage instead of Voltage Relative
    /// </summary>
    public bool PrintVoltage { get; set; }
}
