/*
 * Turns connection enum values, and their text form, into side codes and display names, and builds
 * the allowed-connection list for a winding pair. Connection text is always read as two two-letter
 * halves, H side first. Codes map to "Ph-Ph", "Ph-N" or "-", and anything else maps to "?".
 * GetAllowedConnections wraps each combination in a ConnectionAlternative. It emits one entry for
 * each side-only connection type it finds and one entry for each alternative that uses both sides.
 */
using Peldetix.Device.TransformerTable;
using Peldetix.Device.TransformerTable.Standard;

namespace Peldetix.MeasurementMethod;

public static class ConnectionHelpers
{
    public const string NoSideConnection = "xx";

    public const string PhasePhaseSideConnection = "PP";

    public const string PhaseNeutralSideConnection = "PN";

    public const string NoSideConnectionName = "-";

    public const string PhasePhaseSideConnectionName = "Ph-Ph";

    public const string PhaseNeutralSideConnectionName = "Ph-N";

    public const string UnknownSideConnectionName = "?";

    /// <summary>
    /// Only an exact, case-sensitive "PP" or "PN" gives a connected type. "xx", null and any other
    /// text all count as None.
    /// </summary>
    public static ConnectionType GetConnectionType(string sideConnection)
    {
        return sideConnection switch {
            PhasePhaseSideConnection => ConnectionType.PhasePhase,
            PhaseNeutralSideConnection => ConnectionType.PhaseNeutral,
            _ => ConnectionType.None
        };
    }

    public static (string hSideConnection, string xSideConnection) SplitConnection(Transformer.ePPPN connection)
    {
        // Uses the enum name, so PPxx gives ("PP", "xx").
        return SplitConnection(connection.ToString());
    }

    public static (string hSideConnection, string xSideConnection) SplitConnection(string connectionText)
    {
        // Only four-character text is split. Null, empty or any other length gives ("xx", "xx"),
        // which names as "- / -". The characters are not checked, so "ABCD" gives ("AB", "CD").
        if (string.IsNullOrEmpty(connectionText) || connectionText.Length != 4) {
            return (NoSideConnection, NoSideConnection);
        }
        else {
            var hSideConnection = connectionText.Substring(0, 2);
            var xSideConnection = connectionText.Substring(2, 2);
            return (hSideConnection, xSideConnection);
        }
    }

    public static string GetConnectionName(Transformer.ePPPN connection)
    {
        var (hSideConnection, xSideConnection) = SplitConnection(connection);
        return CreateConnectionName(hSideConnection, xSideConnection);
    }

    public static string GetConnectionName(string connectionText)
    {
        // Null or empty text gives "?" rather than the "- / -" that SplitConnection would produce.
        // Text of the wrong length, such as "PPP", still gives "- / -".
        if (string.IsNullOrEmpty(connectionText)) {
            return UnknownSideConnectionName;
        }
        else {
            var (hSideConnection, xSideConnection) = SplitConnection(connectionText);
            return CreateConnectionName(hSideConnection, xSideConnection);
        }
    }

    public static string GetSideConnection(Transformer.ePPPN connection, bool fromHSide)
    {
        return GetSideConnection(connection.ToString(), fromHSide);
    }

    /// <summary>
    /// fromHSide true picks the first half and false picks the second. Wrong-length text gives "xx"
    /// for either side.
    /// </summary>
    public static string GetSideConnection(string connectionText, bool fromHSide)
    {
        var (hSideConnection, xSideConnection) = SplitConnection(connectionText);
        return fromHSide ? hSideConnection : xSideConnection;
    }

    public static string GetSideConnectionName(Transformer.ePPPN connection, bool fromHSide)
    {
        return CreateSideConnectionName(GetSideConnection(connection, fromHSide));
    }

    public static string GetSideConnectionName(string connectionText, bool fromHSide)
    {
        // Null or empty text gives "?", not "-". Wrong-length text gives "-" because it splits to
        // "xx".
        if (string.IsNullOrEmpty(connectionText)) {
            return UnknownSideConnectionName;
        }
        else {
            return CreateSideConnectionName(GetSideConnection(connectionText, fromHSide));
        }
    }

    public static string CreateConnectionName(DbModels.PowerSupplyMode powerSupplyMode, Transformer.ePPPN connection)
    {
        // ConnectionAlternative.Create throws for unkn and for unlisted values, so this overload
        // throws for them as well.
        return CreateConnectionName(powerSupplyMode, ConnectionAlternative.Create(connection));
    }

    public static string CreateConnectionName(DbModels.PowerSupplyMode powerSupplyMode, ConnectionAlternative connectionAlternative)
    {
        // Blanks out the side that is not supplied. For PNPP, HSide gives "Ph-N / -", XSide gives
        // "- / Ph-Ph" and Both gives "Ph-N / Ph-Ph". Any other mode throws.
        return powerSupplyMode switch {
            DbModels.PowerSupplyMode.HSide => CreateConnectionName(connectionAlternative.HSideConnection, NoSideConnection),
            DbModels.PowerSupplyMode.XSide => CreateConnectionName(NoSideConnection, connectionAlternative.XSideConnection),
            DbModels.PowerSupplyMode.Both => CreateConnectionName(connectionAlternative.HSideConnection, connectionAlternative.XSideConnection),
            _ => throw new ArgumentOutOfRangeException(nameof(powerSupplyMode), powerSupplyMode, null),
        };
    }

    public static string CreateConnectionName(string hConnection, string xConnection)
    {
        return FormatConnectionName(CreateSideConnectionName(hConnection), CreateSideConnectionName(xConnection));
    }

    private static string FormatConnectionName(string hConnectionName, string xConnectionName)
    {
        return $"{hConnectionName} / {xConnectionName}";
    }

    public static string CreateSideConnectionName(string sideConnection)
    {
        return sideConnection switch {
            PhasePhaseSideConnection => PhasePhaseSideConnectionName,
            PhaseNeutralSideConnection => PhaseNeutralSideConnectionName,
            NoSideConnection => NoSideConnectionName,
            _ => UnknownSideConnectionName
        };
    }

    public static Transformer.ePPPN GetConnection(
        string connection,
        Transformer.ePPPN defaultIfNotFound = Transformer.ePPPN.PPPP)
    {
        // Enum.TryParse without ignoreCase is case-sensitive and also accepts numeric text. Null
        // or unparsable text returns defaultIfNotFound, which is PPPP unless the caller gives
        // another value.
        return Enum.TryParse<Transformer.ePPPN>(connection, out var result) ? result : defaultIfNotFound;
    }

    public static Dtos.AllowedConnection[] GetAllowedConnections(string hSideWindingType, string xSideWindingType)
    {
        // StandardManager.Actual supplies the combination for the two winding types. A null result
        // ends as an empty array.
        return GetAllowedConnections(StandardManager.Actual.GetTrafoCombination(hSideWindingType, xSideWindingType));
    }

    public static Dtos.AllowedConnection[] GetAllowedConnections(Transformer.TrafoCombinations? trafoCombinations)
    {
        if (trafoCombinations == null) {
            return Array.Empty<Dtos.AllowedConnection>();
        }
        else {
            return GetAllowedConnections(trafoCombinations.GetAllPPxx());
        }
    }

    /// <summary>
    /// Output order is: H-side PP, H-side PN, X-side PP, X-side PN, then each both-sides
    /// alternative in input order. For [PPPN, PNxx, xxPP] the entries are HSide from PPPN, HSide
    /// from PNxx, XSide from xxPP, XSide from PPPN, and Both from PPPN, five in all.
    /// </summary>
    public static Dtos.AllowedConnection[] GetAllowedConnections(List<Transformer.ePPPN> connectionAlternatives)
    {
        var result = new List<Dtos.AllowedConnection>();
        // If the list holds unkn or an unlisted value, Create throws and the whole call fails.
        var allowedCombinations = connectionAlternatives.Select(x => ConnectionAlternative.Create(x)).ToList();

        // FirstOrDefault keeps only the first match, so repeated side types add no further
        // single-side entries.
        AddToList(DbModels.PowerSupplyMode.HSide, allowedCombinations.FirstOrDefault(x => x.HSideType == ConnectionType.PhasePhase));
        AddToList(DbModels.PowerSupplyMode.HSide, allowedCombinations.FirstOrDefault(x => x.HSideType == ConnectionType.PhaseNeutral));
        AddToList(DbModels.PowerSupplyMode.XSide, allowedCombinations.FirstOrDefault(x => x.XSideType == ConnectionType.PhasePhase));
        AddToList(DbModels.PowerSupplyMode.XSide, allowedCombinations.FirstOrDefault(x => x.XSideType == ConnectionType.PhaseNeutral));
        // Unlike the single-side entries, duplicate alternatives in the input produce duplicate
        // Both entries.
        foreach (var connectionAlternative in allowedCombinations.Where(x => x.HSideType != ConnectionType.None && x.XSideType != ConnectionType.None)) {
            AddToList(DbModels.PowerSupplyMode.Both, connectionAlternative);
        }

        return result.ToArray();

        // A null alternative means no match was found, and it is skipped. The local function
        // appends to the enclosing result list.
        void AddToList(DbModels.PowerSupplyMode powerSupplyMode, ConnectionAlternative? connectionAlternative)
        {
            if (connectionAlternative != null) {
                result.Add(new Dtos.AllowedConnection(powerSupplyMode, connectionAlternative));
            }
        }
    }
}
