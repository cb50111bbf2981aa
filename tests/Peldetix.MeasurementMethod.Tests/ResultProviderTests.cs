/*
 * What the server does with a method's results through IResultProvider: create the result and
 * attachment documents, export CSV, build report data and print on the thermal printer.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Xunit;

namespace Peldetix.MeasurementMethod.Tests;

public class ResultProviderTests
{
    /// <summary>
    /// FRSL is backed by the licence options Firmware and FrequencyResponseOfStrayLosses.
    /// Initialize binds the provider to this info before any other call.
    /// </summary>
    private static (MeasurementInfo Info, IResultProvider Provider) CreateProvider()
    {
        var info = TestObjects.CreateMeasurementInfo(FrslFactory.Instance, TestObjects.MethodInfo(TestObjects.Dyn5()),
            LicenseOption.Firmware, LicenseOption.FrequencyResponseOfStrayLosses);
        var provider = FrslFactory.Instance.CreateResultProviderType(NullLogger.Instance);
        provider.Initialize(info);
        return (info, provider);
    }

    [Fact]
    public void NewResultDocumentsAreNamedAfterTheInspectionAndKeepTheirGuid()
    {
        var (info, provider) = CreateProvider();
        // Set to 3 so the test can show that CreateNewResults resets it to 0.
        info.MeasurementMethod.TestsCompleted = 3;

        var results = provider.CreateNewResults();
        var attachments = provider.CreateNewAttachments();

        // The id is the inspection id plus ".results_frsl_" and a 36-character lowercase GUID with
        // dashes.
        Assert.Matches(@"^testobject:1\.inspection:1\.results_frsl_[0-9a-f-]{36}$", results.Id);
        Assert.Equal(results.Id, info.MeasurementMethod.ResultsId);
        Assert.Equal(0, info.MeasurementMethod.TestsCompleted);
        Assert.Equal(results.Id + ".attachments", attachments.Id);
        Assert.Equal(attachments.Id, info.MeasurementMethod.AttachmentsId);
        // A second call reuses the stored ResultsId instead of generating a new GUID.
        Assert.Equal(results.Id, provider.CreateNewResults().Id);

        info.MeasurementMethod.ResultsId = null;
        // Attachments are named after the results id, so without one they cannot be created.
        Assert.Throws<InvalidOperationException>(() => provider.CreateNewAttachments());
    }

    [Fact]
    public void CsvExportStartsWithTheTestObjectAndInspection()
    {
        var (_, provider) = CreateProvider();
        // Results are set before export, as the server does.
        provider.SetResults(provider.CreateNewResults());
        using var stream = new MemoryStream();

        // Fields are quoted and separated by ";", so a name row reads "Name";"T-Dyn5". Lines are
        // split on Environment.NewLine.
        provider.CreateCsv(stream, ";");

        var lines = Encoding.UTF8.GetString(stream.ToArray()).Split(Environment.NewLine);
        Assert.Contains("\"Name\";\"T-Dyn5\"", lines);
        Assert.Contains("\"Max. Rated Power [kVA]\";\"630\"", lines);
        Assert.Contains("\"Primary Winding Tap Count\";\"3\"", lines);
        Assert.Contains("\"Inspection\";\"Commissioning\"", lines);
        // The remarks occupy a single CSV line, with their parts joined by " / ".
        Assert.Contains("\"Remarks\";\"line 1 / line 2\"", lines);
    }

    [Fact]
    public void ReportDataCarriesTheMethodAndItsTwoWindings()
    {
        var (info, provider) = CreateProvider();
        provider.SetResults(provider.CreateNewResults());
        // Offset zero; the report shows this time as year-month-day hour:minute:second.
        info.MeasurementMethod.LastTestTime = new DateTimeOffset(2026, 12, 1, 10, 30, 0, TimeSpan.Zero);
        ReportWindingInfo[] windings = [new() { Index = 0, NameLong = "Primary" }, new() { Index = 1, NameLong = "Secondary" }];

        // Null is accepted for the last two arguments.
        var report = provider.GetMeasurementReportCreator(windings).CreateReportMeasurements(false, null, null);

        Assert.Equal(info.MeasurementMethod.Title, report.Title);
        // The winding infos are passed through as the same instances.
        Assert.Same(windings[0], report.HSideWindingInfo);
        Assert.Same(windings[1], report.XSideWindingInfo);
        Assert.Equal(info.MeasurementMethod.TestCount, report.TestCount);
        Assert.Equal("2026-12-01 10:30:00", report.LastTestTime);
    }

    [Fact]
    public void ThermalPrintWritesTheRequestedHeadersWithTheResourceTexts()
    {
        var (_, provider) = CreateProvider();
        provider.SetResults(provider.CreateNewResults());
        var printer = new RecordingPrinter();

        provider.ThermalPrint(printer, new ThermalPrintParameters());

        // By default both headers are printed, as lines starting with "Reporting." followed by the
        // value.
        Assert.Contains("Reporting.Name: T-Dyn5", printer.Lines);
        Assert.Contains("Reporting.Manu: ACME", printer.Lines);
        Assert.Contains("Reporting.Meas: Commissioning", printer.Lines);
        Assert.Contains("Reporting.Dev: DX 123-456", printer.Lines);

        var withoutHeaders = new RecordingPrinter();
        // With both headers switched off, no "Reporting." line is printed.
        provider.ThermalPrint(withoutHeaders, new ThermalPrintParameters
        {
            PrintTestObjectHeader = PrintingTransformerHeader.No,
            PrintInspectionHeader = PrintingInspectionHeader.No
        });
        Assert.DoesNotContain(withoutHeaders.Lines, line => line.StartsWith("Reporting."));
    }
}
