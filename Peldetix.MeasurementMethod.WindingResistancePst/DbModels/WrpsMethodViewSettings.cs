/*
 * What the view of a phase-shifting transformer's winding resistance shows: the selected winding
 * pair, corrected or measured values and the X side.
 */
namespace Peldetix.MeasurementMethod.WindingResistancePst.DbModels
{
    public class WrpsMethodViewSettings
    {
        public WrpsMethodViewSettings() { }

        public WrpsMethodViewSettings(WrpsMethodViewSettings other)
        {
            SelectedConnectionEnum = other.SelectedConnectionEnum;
            DisplayCorrectedValues = other.DisplayCorrectedValues;
            DisplayXSide = other.DisplayXSide;
        }

        public Transformer.ePPPN SelectedConnectionEnum { get; set; } = Transformer.ePPPN.PST_RH_PP;
        public bool? DisplayCorrectedValues { get; set; }
        public bool DisplayXSide { get; set; }
    }
}
