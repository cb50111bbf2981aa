using System.Collections.Generic;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Report
{
    /// <summary>
    /// The report data filled in by TrpsReport, shared by the TRPS and the TR report measurements.
    /// </summary>
    internal interface IReportTurnsRatioMeasurement
    {
        ReportMeasurement Measurement { get; }

        ReportTrpsSettings Settings { get; }

        string PhaseShifting { get; set; }

        List<DoubleConnectionInfo> ConnectionInfos { get; }

        List<ReportTrpsResult> ReportResults { get; }

        List<Graph> Graphs { get; }
    }
}
