/*
 * Lists the power supplies available on each side for one supply mode. The full constructor
 * snapshots both sequences with ToArray, so later changes to the sources are not seen here. The
 * parameterless constructor gives mode Both and empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.Dtos;

[DebuggerDisplay("PowerSupplyMode={PowerSupplyMode}")]
public class PowerSupplyInfo
{
    public PowerSupplyInfo()
    {
    }

    public PowerSupplyInfo(PowerSupplyMode powerSupplyMode, IEnumerable<PowerSupply> hSidePowerSupplies,
                           IEnumerable<PowerSupply> xSidePowerSupplies)
    {
        PowerSupplyMode = powerSupplyMode;
        HSidePowerSupplies = hSidePowerSupplies.ToArray();
        XSidePowerSupplies = xSidePowerSupplies.ToArray();
    }

    public PowerSupplyMode PowerSupplyMode { get; set; } = PowerSupplyMode.Both;
    public PowerSupply[] HSidePowerSupplies { get; set; } = Array.Empty<PowerSupply>();
    public PowerSupply[] XSidePowerSupplies { get; set; } = Array.Empty<PowerSupply>();
}
