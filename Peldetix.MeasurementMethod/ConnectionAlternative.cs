/*
 * Splits a four-letter winding connection into an H-side and an X-side two-letter code, and
 * classifies each side as phase-phase, phase-neutral or none. Instances come from Create, which
 * accepts only the eight listed connection values and throws for any other, including unkn. All
 * properties are init-only, so they are fixed once constructed.
 */
using System.Diagnostics;
using Peldetix.Device.TransformerTable;

namespace Peldetix.MeasurementMethod;

[DebuggerDisplay("{Connection}, {HSideType} / {XSideType}")]
public class ConnectionAlternative
{
    private ConnectionAlternative()
    {
        Connection = Transformer.ePPPN.unkn;
        HSideConnection = ConnectionHelpers.NoSideConnection;
        HSideType = ConnectionType.None;
        XSideConnection = ConnectionHelpers.NoSideConnection;
        XSideType = ConnectionType.None;
    }

    /// <summary>
    /// Relies on the enum name's text: for example, PNxx splits into "PN" and "xx", which gives
    /// HSideType PhaseNeutral and XSideType None.
    /// </summary>
    private ConnectionAlternative(Transformer.ePPPN connection)
    {
        Connection = connection;
        var (hSideConnection, xSideConnection) = ConnectionHelpers.SplitConnection(connection);
        HSideConnection = hSideConnection;
        XSideConnection = xSideConnection;
        HSideType = ConnectionHelpers.GetConnectionType(HSideConnection);
        XSideType = ConnectionHelpers.GetConnectionType(XSideConnection);
    }

    public Transformer.ePPPN Connection { get; init; }
    public string HSideConnection { get; init; }
    public string XSideConnection { get; init; }
    public ConnectionType HSideType { get; init; }
    public ConnectionType XSideType { get; init; }
    /// <summary>
    /// Every value that Create accepts has at least one connected side. unkn and any value outside
    /// the list throw ArgumentOutOfRangeException, so callers that pass parsed or default values
    /// must expect the exception.
    /// </summary>
    public static ConnectionAlternative Create(Transformer.ePPPN connection)
    {
        return connection switch {
            Transformer.ePPPN.PPPP => new ConnectionAlternative(connection),
            Transformer.ePPPN.PPPN => new ConnectionAlternative(connection),
            Transformer.ePPPN.PPxx => new ConnectionAlternative(connection),
            Transformer.ePPPN.PNPP => new ConnectionAlternative(connection),
            Transformer.ePPPN.PNPN => new ConnectionAlternative(connection),
            Transformer.ePPPN.PNxx => new ConnectionAlternative(connection),
            Transformer.ePPPN.xxPP => new ConnectionAlternative(connection),
            Transformer.ePPPN.xxPN => new ConnectionAlternative(connection),
            _ => throw new ArgumentOutOfRangeException(nameof(connection), connection, "Invalid connection.")
        };
    }
}
