using Microsoft.Extensions.Logging;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.Report;
using System.Collections.Generic;
using System.Threading;

namespace Peldetix.MeasurementMethod.TurnsRatioPst
{
    /// <summary>
    /// What the shared turns-ratio graphs, report and thermal print read from a result provider;
    /// the TRPS kind and the TR kind (Peldetix.MeasurementMethod.TurnsRatio) each supply their own
    /// results, settings and kind-specific identifiers.
    /// </summary>
    internal abstract class TurnsRatioResultProviderBase : TransformerResultProviderBase
    {
        protected TurnsRatioResultProviderBase(ILogger logger) : base(logger)
        {
        }

        public List<PhaseInfo> PhaseInfos { get; protected set; } = [];

        /// <summary>
        /// Results of the current measurement keyed by TrpsResult.Key.
        /// </summary>
        public abstract Dictionary<string, TrpsResult> TapResults { get; }

        public abstract TrpsMethodSettings MethodSettings { get; }

        /// <summary>
        /// Graph type of the absolute voltage-ratio report graph of this kind.
        /// </summary>
        public abstract string GraphVoltageRatioAbsolute { get; }

        /// <summary>
        /// Graph type of the relative voltage-ratio (error) report graph of this kind.
        /// </summary>
        public abstract string GraphVoltageRatioRelative { get; }

        public abstract string[] AllReportGraphs { get; }

        /// <summary>
        /// Creates the empty report measurement of this kind.
        /// </summary>
        public abstract IReportTurnsRatioMeasurement CreateReportMeasurement();

        public abstract IEnumerable<TrpsTableRow> EnumerateAllResults(bool skipEmptyResults = false, ActualTaps actualTaps = null, CancellationToken cancellationToken = default);

        public abstract double? GetRatedVoltageRatio(int hSideTapIndex, int xSideTapIndex);
    }
}
