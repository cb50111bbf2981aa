/*
 * Pairs a licence option with a device licence group. AvailableOptions is the fixed lookup table,
 * and in it Firmware maps to LicGroupNone.
 */
using System.Diagnostics;
using Peldetix.Device.Driver.DrabeDex;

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
        new LicenseGroup(LicenseOption.Firmware, License.eLicGroup.LicGroupNone),
        new LicenseGroup(LicenseOption.AutomaticHeatRunTest, License.eLicGroup.LicGroupHeat),
        new LicenseGroup(LicenseOption.FrequencyResponseOfStrayLosses, License.eLicGroup.LicGroupFrc),
        new LicenseGroup(LicenseOption.ShortCircuitImpedance, License.eLicGroup.LicGroupImp),
        new LicenseGroup(LicenseOption.DynamicResistanceMeasurement, License.eLicGroup.LicGroupDynamicRs),
    };

    public LicenseOption Option { get; set; }
    public License.eLicGroup Group { get; set; }
}
