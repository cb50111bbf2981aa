/*
 * Runs every measurement of an inspection through the path the report takes. For each measurement
 * of test plan 0 it builds the measurement info and creates the result provider of that kind. One
 * turns-ratio or SCI result is seeded into fresh results, and the report measurement the provider
 * creates is added to a shared ReportData. AddMeasurement must sort each one into the section of
 * its kind. Kinds without seeded results still get a section entry, and a report measurement of a
 * type it does not know is rejected.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.MeasurementMethod.TurnsRatio.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.Service.Report.Data;
using static Peldetix.Measurement.Factory.Tests.Harness;

namespace Peldetix.Measurement.Factory.Tests;

public class ReportInspectionTests
{
    [Fact]
    public void EachMeasurementOfAnInspectionGoesIntoTheSectionOfItsKind()
    {
        var testObject = PowerTransformer();
        var inspection = Inspection(testObject, MeasurementKind.TrRatio, MeasurementKind.SciShortCircuitImpedance, MeasurementKind.TurnsRatioPst, MeasurementKind.Demagnetization);
        var reportData = new ReportData();
        var now = DateTimeOffset.Now;

        // As the PDF export does: the stored results of each selected measurement are loaded
        // into the result provider of its kind, which creates the report measurement.
        for (int index = 0; index < inspection.TestPlans[0].Measurements.Count; index++)
        {
            // The index selects the measurement within test plan 0; the provider's kind is then
            // taken from the stored method.
            var info = MeasurementFactory.CreateMeasurementInfo(testObject, inspection, 0, index);
            var provider = MethodFactory.CreateResultProviderType(info.MeasurementMethod.Kind, NullLogger.Instance);
            provider.Initialize(info);
            var results = provider.CreateNewResults();
            switch (results)
            {
                case TrResultsModel trResults:
                    // Only tap pair 0_0 gets a result, on phase A; the report later shows it with
                    // H-side tap label "1".
                    trResults.Results["0_0_A"] = new TrpsResult { Timestamp = now, Phase = "A", VoltageRatio = 10.02 };
                    break;
                case SciResultsModel sciResults:
                    // The SCI result is on phase B with an impedance of 5.0, which the report
                    // formats as "5".
                    sciResults.Results["0_0_B"] = new SciResult { Timestamp = now, Phase = "B", Impedance = 5.0 };
                    break;
            }

            provider.SetResults(results);
            // One report winding info is passed per winding; skipEmptyResults leaves out tap pairs
            // without any result.
            var report = provider.GetMeasurementReportCreator([new(), new()]).CreateReportMeasurements(skipEmptyResults: true, onlyGraphs: null, parameters: null);
            reportData.Inspection.AddMeasurement(report);
        }

        var sections = reportData.Inspection;
        var tr = Assert.Single(sections.TurnsRatioMeasurements);
        // Only the measured tap pair is reported, with its three phases.
        Assert.Equal(3, tr.ReportResults.Count);
        // Of the three phase rows only A carries a timestamp; B and C are the unmeasured phases of
        // the same tap pair.
        var trResult = tr.ReportResults.Single(x => x.Timestamp != null);
        Assert.Equal(("TR", "A", "1"), (tr.MethodShortName, trResult.Phase, trResult.HSideTapLabel));
        var sci = Assert.Single(sections.SciMeasurements);
        Assert.Equal(("SCI", "B", "5"), (sci.MethodShortName, sci.Results.Single(x => x.Timestamp != null).Phase, sci.Results.Single(x => x.Timestamp != null).Impedance));
        // The PST turns ratio is a kind of its own and keeps its own section.
        Assert.Empty(Assert.Single(sections.TrpsMeasurements).ReportResults);
        Assert.Single(sections.DemagMeasurements);
        // Winding resistance was not part of the inspection, so its section receives nothing.
        Assert.Empty(sections.WindingResistanceMeasurements);

        // A report type outside the known sections is refused with an exception instead of being
        // silently dropped.
        Assert.Throws<ArgumentOutOfRangeException>(() => sections.AddMeasurement(new UnknownReportMeasurement()));
    }

    /// <summary>
    /// A report measurement with no section of its own, used only to reach the rejection path.
    /// </summary>
    private sealed class UnknownReportMeasurement : ReportMeasurement
    {
        public override string MethodShortName => "X";
        public override string Kind => "X";
    }
}
