/*
 * Maps a PowerSupplyMode to one of three shared PowerSupplyInfo instances and answers which sides
 * are powered for a given mode. Each instance pairs the mode with two PowerSupply arrays held in
 * static readonly fields, so every call for the same mode returns the same instance.
 */
using System.Text.Json;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod;

public static class PowerSupplyHelpers
{
    private static readonly PowerSupply[] FullPowerSupplies = { PowerSupply.On, PowerSupply.Charge, PowerSupply.Off };

    private static readonly PowerSupply[] ChargeOffPowerSupplies = { PowerSupply.Charge, PowerSupply.Off };

    private static readonly PowerSupply[] OnOffPowerSupplies = { PowerSupply.On, PowerSupply.Off };

    private static readonly PowerSupply[] OnPowerSupplies = { PowerSupply.On };

    private static readonly PowerSupply[] OffPowerSupplies = { PowerSupply.Off };

    /// <summary>
    /// Both puts On alone in both array arguments, HSide pairs On with Off, and XSide pairs
    /// Charge-then-Off with On.
    /// </summary>
    public static readonly PowerSupplyInfo DualPowerSupplyInfo = new PowerSupplyInfo(PowerSupplyMode.Both, OnPowerSupplies, OnPowerSupplies);
    public static readonly PowerSupplyInfo HSidePowerSupplyInfo = new PowerSupplyInfo(PowerSupplyMode.HSide, OnPowerSupplies, OffPowerSupplies);
    public static readonly PowerSupplyInfo XSidePowerSupplyInfo = new PowerSupplyInfo(PowerSupplyMode.XSide, ChargeOffPowerSupplies, OnPowerSupplies);
    /// <summary>
    /// Modes other than the three listed throw instead of falling back to a default instance.
    /// </summary>
    public static PowerSupplyInfo GetPowerSupplyInfo(PowerSupplyMode powerSupplyMode)
    {
        // ReSharper disable once SwitchExpressionHandlesSomeKnownEnumValuesWithExceptionInDefault
        var result = powerSupplyMode switch
        {
            PowerSupplyMode.HSide => HSidePowerSupplyInfo,
            PowerSupplyMode.XSide => XSidePowerSupplyInfo,
            PowerSupplyMode.Both => DualPowerSupplyInfo,
            _ => throw new ArgumentOutOfRangeException(nameof(powerSupplyMode), powerSupplyMode, null)
        };
        return result;
    }

    /// <summary>
    /// Only XSide is excluded, so this returns true for HSide, for Both and for any other value.
    /// </summary>
    public static bool IsHSideOn(PowerSupplyMode powerSupplyMode)
    {
        return powerSupplyMode != PowerSupplyMode.XSide;
    }

    /// <summary>
    /// Mirror of IsHSideOn: only HSide returns false, so Both counts as the X side being on.
    /// </summary>
    public static bool IsXSideOn(PowerSupplyMode powerSupplyMode)
    {
        return powerSupplyMode != PowerSupplyMode.HSide;
    }
}
