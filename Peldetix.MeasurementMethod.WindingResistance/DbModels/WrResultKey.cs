/*
 * Names one side result: the side (H or X) and its side connection ("PP" or "PN").
 */
using Peldetix.Device.TransformerTable;

namespace Peldetix.MeasurementMethod.WindingResistance.DbModels
{
    public class WrResultKey
    {
        public static readonly WrResultKey HSidePhasePhase = new(true, ConnectionHelpers.PhasePhaseSideConnection);
        public static readonly WrResultKey HSidePhaseNeutral = new(true, ConnectionHelpers.PhaseNeutralSideConnection);
        public static readonly WrResultKey XSidePhasePhase = new(false, ConnectionHelpers.PhasePhaseSideConnection);
        public static readonly WrResultKey XSidePhaseNeutral = new(false, ConnectionHelpers.PhaseNeutralSideConnection);

        public WrResultKey(bool isHSide, string connection)
        {
            IsHSide = isHSide;
            Connection = connection;
        }

        public bool IsHSide { get; }

        public string Connection { get; }

        public string Key => CreateKey(IsHSide, Connection);

        /// <summary>
        /// True when the alternative uses this key's connection on this key's side, e.g. HSide PN is
        /// part of PNPP and PNxx.
        /// </summary>
        public bool IsPartOf(Transformer.ePPPN alternative)
        {
            return ConnectionHelpers.GetSideConnection(alternative, IsHSide) == Connection;
        }

        public static string CreateKey(bool fromHSide, string sideConnection)
        {
            return (fromHSide ? "H" : "X") + sideConnection;
        }

        public static string CreateKey(bool fromHSide, Transformer.ePPPN connection)
        {
            return CreateKey(fromHSide, ConnectionHelpers.GetSideConnection(connection, fromHSide));
        }
    }
}
