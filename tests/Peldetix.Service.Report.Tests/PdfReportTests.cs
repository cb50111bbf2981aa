/*
 * The PDF report of a stored inspection, built the way ImportExportService.GeneratePdfAsync builds
 * it: the stored documents are read as the repository hands them over, each measurement's result
 * provider is made and loaded as the measurement server factory does, ReportDataConverter turns
 * them into ReportData and ReportService renders it. The PDF is read back with PdfPig.
 */
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using OxyPlot;
using OxyPlot.SkiaSharp;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Factory;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.Service.Report.Data;
using Peldetix.TestObject.DbModels;
using UglyToad.PdfPig;

namespace Peldetix.Service.Report.Tests;

public class PdfReportTests
{
    private const string TestObjectJson = """
        {
          "_id": "testobject:t1", "kind": "PowerTransformer", "name": "T-Report-7", "configuration": "Dyn5",
          "manufacturer": "ACME", "serialNumber": "SN-4711", "phaseCount": 3, "maxRatedPower": 630,
          "referenceTemperature": 75,
          "namingScheme": { "name": "IEC", "primary": ["1U","1V","1W","1N"], "secondary": ["2U","2V","2W","2N"], "tertiary": ["3U","3V","3W","3N"] },
          "windings": [
            { "enabled": true, "windingType": "Delta", "phaseDisplacement": 0, "temperatureCoefficient": 234.5,
              "taps": [ { "label": "1", "ratedVoltage": 10500 }, { "label": "2", "ratedVoltage": 10000 } ],
              "tapChanger": { "type": "OnLoad" } },
            { "enabled": true, "windingType": "StarNull", "phaseDisplacement": 5, "temperatureCoefficient": 234.5,
              "taps": [ { "label": "1", "ratedVoltage": 400 } ] }
          ],
          "inspectionIds": ["testobject:t1.inspection:1"]
        }
        """;

    private const string InspectionJson = """
        {
          "_id": "testobject:t1.inspection:1", "name": "Commissioning", "weather": "Sunny",
          "deviceType": "DX", "deviceSerialNumber": "123-456",
          "testPlans": [ { "hSideWindingIndex": 0, "xSideWindingIndex": 1, "measurements": [
            { "kind": "MB", "title": "Magnetic balance", "resultsId": "testobject:t1.inspection:1.results_mb_1",
              "testCount": 6, "testsCompleted": 6, "settings": { "voltage": 40, "frequency": 50 } },
            { "kind": "Demagnetization", "title": "Demagnetization", "resultsId": "testobject:t1.inspection:1.results_demag_1",
              "testCount": 1, "testsCompleted": 1 },
            { "kind": "TrRatio", "title": "Turns ratio", "resultsId": "testobject:t1.inspection:1.results_tr_1",
              "testCount": 3, "testsCompleted": 3, "settings": { "voltage": 10, "maxError": 0.005 } }
          ] } ]
        }
        """;

    private const string MbResultsJson = """
        {
          "_id": "testobject:t1.inspection:1.results_mb_1", "kind": "MB", "tci": 0.05,
          "results": {
            "A.B": { "iTest": 0.02, "voltage100": 40, "voltage": 16.4, "voltageRelative": 0.41 },
            "A.C": { "iTest": 0.02, "voltage100": 40, "voltage": 23.6, "voltageRelative": 0.59 },
            "B.A": { "iTest": 0.02, "voltage100": 40, "voltage": 20.0, "voltageRelative": 0.5 },
            "B.C": { "iTest": 0.02, "voltage100": 40, "voltage": 20.0, "voltageRelative": 0.5 },
            "C.A": { "iTest": 0.02, "voltage100": 40, "voltage": 12.0, "voltageRelative": 0.3 },
            "C.B": { "iTest": 0.02, "voltage100": 40, "voltage": 28.0, "voltageRelative": 0.7 }
          }
        }
        """;

    private const string DemagResultsJson = """
        {
          "_id": "testobject:t1.inspection:1.results_demag_1", "kind": "Demagnetization",
          "lastResult": { "phase": "B", "totalCycles": 12, "cycleNr": 12, "maximalFlux": 1.2345,
                          "maximalRemanentFlux": 0.4321, "initialRemanentFlux": 0.8, "finalRemanentFlux": 0.02 }
        }
        """;

    private const string TrResultsJson = """
        {
          "_id": "testobject:t1.inspection:1.results_tr_1", "kind": "TrRatio", "hSideTapCount": 2, "xSideTapCount": 1,
          "results": {
            "0_0_A": { "timestamp": "2026-12-18T10:00:00Z", "hSideTapIndex": 0, "xSideTapIndex": 0, "phase": "A",
                       "iTest": 0.0012, "voltageRatio": 45.55, "angle": 150.01 }
          }
        }
        """;

    private static readonly Lazy<bool> FactoryInitialized = new(() =>
    {
        MeasurementFactory.Initialize();
        return true;
    });

    private static T Stored<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, ModelSerialization.DefaultJsonSerializerOptions)!;

    /// <summary>
    /// The result provider of the inspection's measurement at index, made and loaded as the
    /// measurement server factory does.
    /// </summary>
    private static IResultProvider LoadedProvider(TestObjectModel testObject, InspectionModel inspection, int index)
    {
        var info = MeasurementFactory.CreateMeasurementInfo(testObject, inspection, 0, index);
        var resultProvider = MethodFactory.CreateResultProviderType(info.MeasurementMethod.Kind, NullLogger.Instance);
        resultProvider.Initialize(info);
        resultProvider.SetResults(Stored<MeasurementResultBase>(new[] { MbResultsJson, DemagResultsJson, TrResultsJson }[index]));
        return resultProvider;
    }

    /// <summary>
    /// GeneratePdfAsync's steps with every measurement of the inspection printed; the parameters
    /// are handed in so a test can set page flags the way GeneratePdfAsync does.
    /// </summary>
    private static async Task<(List<string> Words, int Images)> RenderAsync(ReportParameters parameters,
        ParametersDictionary? measurementParameters = null)
    {
        _ = FactoryInitialized.Value;
        var testObject = Stored<TestObjectModel>(TestObjectJson);
        var inspection = Stored<InspectionModel>(InspectionJson);

        var reportData = new ReportData { Parameters = parameters };
        var converter = new ReportDataConverter(parameters, testObject, inspection);
        reportData.TestObject = converter.ConvertTestObject();
        reportData.Inspection = converter.ConvertInspection();
        for (var index = 0; index < 3; index++)
        {
            var resultProvider = LoadedProvider(testObject, inspection, index);
            var reportMeasurement = converter.ConvertMeasurement(resultProvider, false, null, measurementParameters ?? new ParametersDictionary());
            Assert.NotNull(reportMeasurement);
            reportData.Inspection.AddMeasurement(reportMeasurement);
        }

        using var stream = new MemoryStream();
        await new ReportService().GeneratePdfReportAsync(stream, reportData);

        using var pdf = PdfDocument.Open(stream.ToArray());
        var pages = pdf.GetPages().ToList();
        // Nothing runs past the page: every table column and every graph (with its legend) is on it.
        Assert.All(pages, page => Assert.All(page.GetWords().Select(word => word.BoundingBox)
            .Concat(page.GetImages().Select(image => image.Bounds)), box => Assert.InRange(box.Right, 0, page.Width)));
        return (pages.SelectMany(page => page.GetWords()).Select(word => word.Text).ToList(), pages.Sum(page => page.GetImages().Count()));
    }

    [Fact]
    public async Task PdfOfAnInspectionHoldsTheTestObjectAndAResultOfEachKind()
    {
        var (words, images) = await RenderAsync(new ReportParameters());

        Assert.Contains("T-Report-7", words);
        Assert.Contains("SN-4711", words);
        Assert.Contains("Commissioning", words);
        // Magnetic balance: the setting and the relative voltage of pair A.B; demagnetization:
        // the maximal flux of the last result.
        Assert.Contains("40V", words);
        Assert.Contains("41.0%", words);
        Assert.Contains("1.23", words);
        // Turns ratio: the last columns of its twelve, the error and pass/fail of phase A.
        Assert.Contains("0.18", words);
        Assert.Contains("Yes", words);
        // The magnetic balance's bar graph and the turns ratio's two graphs.
        Assert.Equal(3, images);
    }

    [Fact]
    public async Task PagesTheParametersHideAreLeftOut()
    {
        var parameters = new ReportParameters { IsNameplateVisible = false };
        parameters.MethodParameters["MB"] = new ReportMethodParameters { IsVisible = true, IsSettingsPageVisible = true };
        parameters.MethodParameters["DM"] = new ReportMethodParameters { IsVisible = false, IsResultsPageVisible = true };

        var (words, images) = await RenderAsync(parameters);

        Assert.Contains("T-Report-7", words);
        Assert.DoesNotContain("ACME", words);
        Assert.Contains("40V", words);
        Assert.DoesNotContain("41.0%", words);
        // Only the turns ratio's graphs: the magnetic balance's graphs page is hidden.
        Assert.Equal(2, images);
        Assert.DoesNotContain("1.23", words);

        // The magnetic balance's absolute voltages follow the method's own report parameter.
        var (withoutVoltages, _) = await RenderAsync(new ReportParameters(), new ParametersDictionary { ["mbPdfShowVoltageTable"] = false });
        Assert.Contains("41.0%", withoutVoltages);
        Assert.DoesNotContain("16.40V", withoutVoltages);
    }

    [Fact]
    public void PercentAxesOfTheReportGraphsAreLabelledInPercentOnce()
    {
        var error = GraphText(2, "TR-ErrorGraph", GraphBase.CreateStandardGraph);
        var balance = GraphText(0, "MB-Graph", GraphBase.CreateMagneticBalanceBarGraph);

        // Turns ratio: the ±0.5 % limits (stored as ±0.005) inside an axis of -0.6 … 0.6.
        Assert.Contains("-0.6", error);
        Assert.Contains("0.6", error);
        Assert.DoesNotContain("0.006", error);
        // Magnetic balance: 0 … 100 with one "%" each; the bars keep their own labels.
        Assert.Contains("0%", balance);
        Assert.Contains("100%", balance);
        Assert.Contains("41.0%", balance);
        Assert.DoesNotContain(balance, text => text.Contains("%%"));
    }

    /// <summary>
    /// The text of a graph view's plot as the report draws it (GraphCreator renders the same plot
    /// to the report's picture), written as SVG so its labels can be read.
    /// </summary>
    private static List<string> GraphText(int index, string viewName, Func<GraphData, PlotModel> createPlot)
    {
        _ = FactoryInitialized.Value;
        var resultProvider = LoadedProvider(Stored<TestObjectModel>(TestObjectJson), Stored<InspectionModel>(InspectionJson), index);
        var view = resultProvider.GetResults().Views.Single(view => view.Name == viewName);
        view.Generate?.Invoke(CancellationToken.None);
        var svg = OxyPlot.SvgExporter.ExportToString(createPlot(view.GraphData!), 800, 500, false, new SkiaRenderContext());
        return XDocument.Parse(svg).Descendants().Where(element => element.Name.LocalName == "text").Select(element => element.Value.Trim()).ToList();
    }
}
