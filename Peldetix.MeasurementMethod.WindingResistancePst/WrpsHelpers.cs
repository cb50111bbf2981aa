/*
 * Kind, short name, licence rule and counting of the phase-shifting transformer winding resistance
 * test, and the winding pairs (ePPPN.PST_*) it measures.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistancePst.DbModels;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistancePst
{
    internal static class WrpsHelpers
    {
        public const MeasurementKind WrpsKind = MeasurementKind.WrpsResistance;

        public const string Shortname = "WRPS";

        public const string AbbreviateResultsName = "wrps";

        public static bool CheckLicense(ICollection<LicenseOption> validOptions)
        {
            return validOptions.Contains(LicenseOption.Firmware);
        }

        /// <summary>
        /// Source and load side phase-phase, phase-neutral where the winding has a neutral, and
        /// source to load.
        /// </summary>
        public static List<Transformer.ePPPN> GetConnectionAlternatives(TransformerMethodInfo transformerMethodInfo)
        {
            var alternatives = new List<Transformer.ePPPN> { Transformer.ePPPN.PST_RH_PP };
            if (transformerMethodInfo.HSideWinding.HasNeutral)
            {
                alternatives.Add(Transformer.ePPPN.PST_RH_PN);
            }

            alternatives.Add(Transformer.ePPPN.PST_RX_PP);
            if (transformerMethodInfo.XSideWinding.HasNeutral)
            {
                alternatives.Add(Transformer.ePPPN.PST_RX_PN);
            }

            alternatives.Add(Transformer.ePPPN.PST_RHX);
            return alternatives;
        }

        public static WrMeasure ConvertConnectionToWrMeasure(Transformer.ePPPN connection)
        {
            return connection switch
            {
                Transformer.ePPPN.PST_RH_PP or Transformer.ePPPN.PST_RH_PN => WrMeasure.RH,
                Transformer.ePPPN.PST_RX_PP or Transformer.ePPPN.PST_RX_PN => WrMeasure.RX,
                Transformer.ePPPN.PST_RHX => WrMeasure.RHX,
                _ => throw new ArgumentOutOfRangeException(nameof(connection), connection, null)
            };
        }

        /// <summary>
        /// RX is charged and measured from the X side; RH and the source-to-load pair RHX from the
        /// H side.
        /// </summary>
        public static mAtosMeasMode GetMeasurementMode(WrMeasure measure)
        {
            return measure == WrMeasure.RX ? mAtosMeasMode._L_l : mAtosMeasMode.H_h_;
        }

        public static bool IsHSide(WrMeasure measure) => measure != WrMeasure.RX;

        /// <summary>
        /// One test per tap and phase of each winding pair.
        /// </summary>
        public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo)
        {
            return GetConnectionAlternatives(transformerMethodInfo)
                .Sum(x => (IsHSide(ConvertConnectionToWrMeasure(x)) ? transformerMethodInfo.HSideTapCount : transformerMethodInfo.XSideTapCount) * transformerMethodInfo.AvailablePhases.Length);
        }

        public static IEnumerable<WrResult> EnumerateResults(WrpsResultsModel results) => results.SideResults.Values.SelectMany(x => x.Results.Values);

        public static int GetCompletedTestCount(WrpsResultsModel results) => EnumerateResults(results).Count(x => x.Timestamp != null);

        public static DateTimeOffset? GetLastResultTimestamp(WrpsResultsModel results) => EnumerateResults(results).Max(x => x.Timestamp);
    }
}
