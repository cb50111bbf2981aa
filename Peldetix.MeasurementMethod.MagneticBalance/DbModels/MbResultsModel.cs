/*
 * Stores the results document of a magnetic balance test: one result per phase pair keyed
 * "From.To" (for example "A.C"), the phase configurations and the imbalance (TCI) of the pairs.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance.DbModels
{
    using System.Collections.Generic;

    using Peldetix.Measurement.DbModels;
    using Peldetix.MeasurementMethod.DbModels;

    public class MbResultsModel : MeasurementResultBase
    {
        public const int ActualDocumentVersion = 1;

        public MbResultsModel()
        {
            Kind = MeasurementKind.MB;
        }

        public Dictionary<string, MbResult> Results { get; set; } = new();

        public Dictionary<string, TurnsRatioPhaseConfiguration> PhaseConfigurations { get; set; } = new();

        /// <summary>
        /// The magnetic imbalance as a fraction; NaN while it is unknown.
        /// </summary>
        public double TCI { get; set; } = double.NaN;

        /// <summary>
        /// The result of a phase pair, or an empty result when the pair has not been measured.
        /// </summary>
        public MbResult GetResult(string phaseCombination)
        {
            return Results.TryGetValue(phaseCombination, out MbResult? result) ? result : new MbResult();
        }

        public override int GetActualDocumentVersion() => ActualDocumentVersion;
    }
}
