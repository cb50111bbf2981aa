/*
 * Pairs a power-supply mode with a connection alternative. The constructor derives the connection
 * enum, a display name and the power-supply info from helper calls. The enum is kept out of JSON
 * and travels as the Connection string, which is parsed back through
 * ConnectionHelpers.GetConnection.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Peldetix.Device.TransformerTable;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.Dtos;

[DebuggerDisplay("{PowerSupplyMode} / {Connection}: {ConnectionName}")]
public class AllowedConnection
{
    public AllowedConnection(PowerSupplyMode powerSupplyMode,
                             ConnectionAlternative connectionAlternative)
    {
        PowerSupplyMode = powerSupplyMode;
        ConnectionAlternative = connectionAlternative;

        ConnectionEnum = connectionAlternative.Connection;
        ConnectionName = ConnectionHelpers.CreateConnectionName(powerSupplyMode, connectionAlternative);
        PowerSupplyInfo = PowerSupplyHelpers.GetPowerSupplyInfo(powerSupplyMode);
    }

    public PowerSupplyMode PowerSupplyMode { get; set; }

    [JsonIgnore]
    public Transformer.ePPPN ConnectionEnum { get; set; }

    public string Connection
    {
        get => ConnectionEnum.ToString();
        // Only ConnectionEnum changes here. ConnectionName and ConnectionAlternative keep the
        // values computed in the constructor.
        set => ConnectionEnum = ConnectionHelpers.GetConnection(value);
    }

    public string ConnectionName { get; set; }

    public PowerSupplyInfo PowerSupplyInfo { get; set; }

    [JsonIgnore]
    public ConnectionAlternative ConnectionAlternative { get; set; }
}
