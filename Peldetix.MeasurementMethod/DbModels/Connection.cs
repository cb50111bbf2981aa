/*
 * Describes how a transformer is energised: a supply mode, a connection alternative and the H-side
 * supply. The alternative is held as an enum but serialized by name through Alternative, which
 * parses back via ConnectionHelpers. Equals, the operators and the hash code all use those same
 * three values.
 */
using System;
using System.Diagnostics;
using System.Text.Json.Serialization;
using Peldetix.Device.TransformerTable;

namespace Peldetix.MeasurementMethod.DbModels;

[DebuggerDisplay("{PowerSupplyMode} - {Alternative}")]
public class Connection : IEquatable<Connection>
{
    public Connection() { }
    /// <summary>
    /// Copies the three stored values. The cached name is not copied and is rebuilt on first read.
    /// </summary>
    public Connection(Connection other)
    {
        AlternativeValue = other.AlternativeValue;
        PowerSupplyMode = other.PowerSupplyMode;
        HSidePowerSupply = other.HSidePowerSupply;
    }

    public Connection(PowerSupplyMode powerSupplyMode, Transformer.ePPPN alternative, PowerSupply hSidePowerSupply)
    {
        PowerSupplyMode = powerSupplyMode;
        AlternativeValue = alternative;
        HSidePowerSupply = hSidePowerSupply;
    }

    public PowerSupplyMode PowerSupplyMode { get; set; }

    [JsonIgnore] // These are the cross-version save-safe fields. Alternative field below is used when serializing
    public Transformer.ePPPN AlternativeValue { get; set; } = Transformer.ePPPN.PPPP;

    public PowerSupply HSidePowerSupply { get; set; }

    public string Alternative
    {
        get => AlternativeValue.ToString();
        set => AlternativeValue = ConnectionHelpers.GetConnection(value);
    }

    [JsonIgnore]
    public bool? ChargeHSide
    {
        // Only XSide mode gives a value, which is true when the H-side supply is Charge and false
        // otherwise. Every other mode gives null.
        get
        {
            return PowerSupplyMode switch
            {
                PowerSupplyMode.XSide => HSidePowerSupply == PowerSupply.Charge,
                _ => null,
            };
        }
    }

    /// <summary>
    /// Computed on first read and cached in _name. Later changes to PowerSupplyMode or
    /// AlternativeValue leave the returned name unchanged.
    /// </summary>
    [JsonIgnore]
    public string Name => _name ??= ConnectionHelpers.CreateConnectionName(PowerSupplyMode, AlternativeValue);

    private string? _name;
    [JsonIgnore]
    public bool IsHSideOn => PowerSupplyHelpers.IsHSideOn(PowerSupplyMode);

    [JsonIgnore]
    public bool IsXSideOn => PowerSupplyHelpers.IsXSideOn(PowerSupplyMode);

    /// <summary>
    /// Compares mode, H-side supply and alternative; the cached name plays no part.
    /// </summary>
    public bool Equals(Connection? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return PowerSupplyMode == other.PowerSupplyMode
               && HSidePowerSupply == other.HSidePowerSupply
               && AlternativeValue == other.AlternativeValue;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        return Equals((Connection)obj);
    }

    /// <summary>
    /// Uses the same three fields as Equals, so equal connections hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine((int)PowerSupplyMode, (int)HSidePowerSupply, (int)AlternativeValue);
    }

    /// <summary>
    /// If either side is null, Object.Equals decides: two nulls are equal and a single null is
    /// unequal. Otherwise the typed Equals runs.
    /// </summary>
    public static bool operator ==(Connection connection1, Connection connection2)
    {
        if (connection1 is null || connection2 is null)
        {
            return Object.Equals(connection1, connection2);
        }

        return connection1.Equals(connection2);
    }

    public static bool operator !=(Connection connection1, Connection connection2)
    {
        if (connection1 is null || connection2 is null)
        {
            return !Object.Equals(connection1, connection2);
        }

        return !connection1.Equals(connection2);
    }
}
