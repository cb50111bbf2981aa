/*
 * What the actual view shows, handed to the thermal print of the view: the supplied side(s) and
 * the connection alternative.
 */
using Peldetix.Device.TransformerTable;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistance.Report
{
    public class WrPrintViewParameters
    {
        public PowerSupplyMode SelectedPowerSupplyMode { get; set; } = PowerSupplyMode.Both;
        public Transformer.ePPPN SelectedConnectionAlternative { get; set; }

        /// <summary>
        /// A two-sided alternative supplies both sides, a one-sided one (PPxx, xxPN, ...) only its
        /// own side.
        /// </summary>
        public static PowerSupplyMode GetPowerSupplyMode(Transformer.ePPPN connection)
        {
            bool hSide = ConnectionHelpers.GetSideConnection(connection, true) != ConnectionHelpers.NoSideConnection;
            bool xSide = ConnectionHelpers.GetSideConnection(connection, false) != ConnectionHelpers.NoSideConnection;
            return hSide && xSide ? PowerSupplyMode.Both : hSide ? PowerSupplyMode.HSide : PowerSupplyMode.XSide;
        }
    }
}
