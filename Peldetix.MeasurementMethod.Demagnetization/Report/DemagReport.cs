/*
 * Turns the provider's stored demagnetization state into a ReportDemagMeasurement. The report
 * holds formatted settings, result fields when a run exists, and the demagnetization graph when it
 * is requested and has points. All data is read from the DemagResultProvider passed in, so the
 * report reflects whatever results that provider holds when CreateReportMeasurements is called.
 */
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.Dtos;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using System;
using System.Collections.Generic;
using static Peldetix.MeasurementMethod.Demagnetization.Dtos.DemagConstants;

namespace Peldetix.MeasurementMethod.Demagnetization.Report
{
    internal class DemagReport : MeasurementReportBase
    {
        private readonly DemagResultProvider _resultProvider;

        public DemagReport(DemagResultProvider resultProvider, ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
        {
            _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
        }

        public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs,
            ParametersDictionary? parameters)
        {
            // A null graph filter means all report graphs; the list is copied in either case.
            List<string> activeGraphs = new(onlyGraphs ?? AllReportGraphs);

            ReportDemagMeasurement reportMeasurement = new();
            DemagMethodSettings methodSettings = _resultProvider.MeasurementMethod.Settings;
            DemagResult? actualResult = _resultProvider.ActualResult.LastResult;

            FillBaseReportMeasurement(reportMeasurement);

            // settings
            reportMeasurement.Settings.StartCurrent = DemagHelpers.FormatStartCurrent(methodSettings.StartCurrent).TrimStart();
            // Steps reads as done/total; for example, cycle 4 of 10 gives "4/10". With no run, it
            // is "0/" followed by the StepCount setting.
            reportMeasurement.Settings.Steps = $"{actualResult?.CycleNr ?? 0}/{actualResult?.TotalCycles ?? methodSettings.StepCount}";

            // results
            if (actualResult != null)
            {
                // Reached only with a stored run; otherwise every result field keeps its
                // empty-string default.
                PhaseInfo normalizedPhaseInfo = _resultProvider.GetNormalizedPhaseInfo();
                reportMeasurement.Results.Phase = normalizedPhaseInfo.Phase;
                reportMeasurement.Results.Connection = normalizedPhaseInfo.HSideConnection;
                reportMeasurement.Results.MaximalFlux = DemagHelpers.FormatFlux(actualResult.MaximalFlux);
                reportMeasurement.Results.MaximalRemanentFlux = DemagHelpers.FormatFlux(actualResult.MaximalRemanentFlux);
                reportMeasurement.Results.InitialRemanentFlux = DemagHelpers.FormatFluxPercent(actualResult.InitialRemanentFlux);
                reportMeasurement.Results.FinalRemanentFlux = DemagHelpers.FormatFluxPercent(actualResult.FinalRemanentFlux);
            }

            // graphs
            if (activeGraphs.Contains(GraphDemagnetization) && (_resultProvider.ActualResult.Graph?.Points.Count ?? 0) > 0)
            {
                // The graph data is built synchronously here, without a cancellation token, and
                // then converted to the standard report graph form.
                reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(DemagGraph.CreateGraphData(_resultProvider)));
            }

            return reportMeasurement;
        }
    }
}
