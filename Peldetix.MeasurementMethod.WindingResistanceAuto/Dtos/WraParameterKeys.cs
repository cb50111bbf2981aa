/*
 * String keys for the WRA display and view parameters.
 */
namespace Peldetix.MeasurementMethod.WindingResistanceAuto.Dtos
{
    internal static class WraParameterKeys
    {
        public const string DisplayCorrectedKey = "wraDisplayCorrected";
        public const string AllowedViewTypesKey = "wraAllowedViewTypes";
        public const string AllowedMeasureViewsKey = "wraAllowedMeasureViews";
        public const string SelectedMeasureViewKey = "wraSelectedMeasureView";

        /// <summary>
        /// Unlike the four keys above, these two names have no "wra" prefix.
        /// </summary>
        public const string ResultViewWindingPartParameter = "windingPart";
        public const string ResultViewTapChangerParameter = "tapChanger";
    }
}
