/*
 * Pairs a licence option with a device licence group. AvailableOptions is the fixed lookup table,
 * and in it Firmware maps to the Firmware group. The methods without a group of their own (turns
 * ratio, magnetic balance, demagnetization) come with the Firmware group.
 */
using System.Diagnostics;
using License = Peldetix.Device.Driver.DrabeDex.License;

namespace Peldetix.MeasurementMethod;

[DebuggerDisplay("{Option} <=> {Group}")]
public class LicenseGroup
{
    public LicenseGroup(LicenseOption option, License.eLicGroup group)
    {
        Option = option;
        Group = group;
    }

    /// <summary>
    /// The array and its elements are shared and static, and Option and Group are settable.
    /// Changing an element therefore changes it for every reader.
    /// </summary>
    public static readonly LicenseGroup[] AvailableOptions = new[]
    {
        new LicenseGroup(LicenseOption.Firmware, License.eLicGroup.Firmware),
        new LicenseGroup(LicenseOption.AutomaticHeatRunTest, License.eLicGroup.AHRT),
        new LicenseGroup(LicenseOption.FrequencyResponseOfStrayLosses, License.eLicGroup.FRSL),
        new LicenseGroup(LicenseOption.ShortCircuitImpedance, License.eLicGroup.SCRC),
        new LicenseGroup(LicenseOption.DynamicResistanceMeasurement, License.eLicGroup.DRM),
        new LicenseGroup(LicenseOption.TurnsRatio, License.eLicGroup.Firmware),
        new LicenseGroup(LicenseOption.OLTC, License.eLicGroup.Firmware),
        new LicenseGroup(LicenseOption.WindingResistanceDemagnetization, License.eLicGroup.Firmware),
    };

    public LicenseOption Option { get; set; }
    public License.eLicGroup Group { get; set; }
}
