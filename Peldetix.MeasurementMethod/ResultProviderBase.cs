/*
 * Provides the shared behaviour of measurement result providers. It keeps the MeasurementInfo
 * passed to Initialize, creates and links the result and attachment document IDs, and writes a CSV
 * export framed by test-object and inspection header lines. It also resolves tap labels for
 * transformer test objects. Derived classes supply the result document and its creation, the
 * result views, counts, timestamps, report creator and the CSV result rows. Initialize must run
 * before most members, since MeasurementInfo stays null until then and members such as
 * MeasurementKind dereference it.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Peldetix.Common;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod;

public abstract class ResultProviderBase : IResultProvider
{
    public virtual bool UseMeasurementResultDocument { get; } = true;

    protected ResultProviderBase(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>
    /// Assigned only through Initialize; the null-forgiving default means any member reading
    /// through it before Initialize throws NullReferenceException.
    /// </summary>
    public MeasurementInfo MeasurementInfo { get; private set; } = null!;

    public MeasurementKind MeasurementKind => MeasurementInfo.MeasurementKind;

    public abstract MeasurementResultBase MeasurementResult { get; }
    /// <summary>
    /// Has no initializer, so it is false unless a derived class overrides it, which makes the
    /// attachment step in Initialize opt-in.
    /// </summary>
    public virtual bool UseAttachmentDocument { get; }
    public abstract void SetResults(MeasurementResultBase resultsBase);
    protected abstract MeasurementResultBase CreateNewResults(Guid resultsGuid);
    public abstract void ClearResults();
    public virtual void Initialize(MeasurementInfo measurementInfo)
    {
        MeasurementInfo = measurementInfo;
    }

    public virtual void Initialize(MeasurementInfo measurementInfo, IAttachmentProvider attachmentProvider)
    {
        // Attachments are prepared on the incoming MeasurementInfo before it is stored. The
        // single-argument Initialize is then called virtually, so derived overrides run for both
        // overloads.
        if (UseAttachmentDocument)
        {
            measurementInfo.InitializeAttachments(attachmentProvider);
        }
        Initialize(measurementInfo);
    }

    public abstract ResultViews GetResults();
    public abstract int GetCompletedTestCount();
    public abstract DateTimeOffset? GetLastResultTimestamp();
    public abstract MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos);

    public DateTimeOffset GetResultTime()
    {
        // Falls back from the last test time to the result's modification time and finally to the
        // current time, so a result that was never tested or saved still gets a timestamp.
        return GetLastTestTime() ?? MeasurementResult.ModifiedAt ?? DateTimeOffset.Now;
    }

    public DateTimeOffset? GetLastTestTime()
    {
        // The time stored on the measurement method takes precedence over the one derived from the
        // results.
        return MeasurementInfo.MeasurementMethod.LastTestTime ?? GetLastResultTimestamp();
    }

    public MeasurementResultBase CreateNewResults()
    {
        // Reuses the GUID embedded in the current ResultsId when it can be parsed, so re-creating
        // results keeps the same GUID; otherwise a fresh one is used.
        var resultsGuid = ExtractGuidFromResultsId(MeasurementInfo.MeasurementMethod.ResultsId);
        var newResultsDocument = CreateNewResults(resultsGuid);
        // The new document's ID replaces the method's ResultsId, and the completed-test counter
        // restarts at zero to match the new, empty results.
        MeasurementInfo.MeasurementMethod.ResultsId = newResultsDocument.Id;
        MeasurementInfo.MeasurementMethod.TestsCompleted = 0;
        return newResultsDocument;
    }

    public AttachmentsDocument CreateNewAttachments()
    {
        // The attachments ID is derived from the results ID, so CreateNewResults, or an already
        // stored ResultsId, has to come first.
        if (String.IsNullOrWhiteSpace(MeasurementInfo.MeasurementMethod.ResultsId))
        {
            throw new InvalidOperationException(
                "Unable to create attachment document. Results ID must be initialized first.");
        }
        var attachmentsDocumentId = CreateAttachmentsDocumentId(MeasurementInfo.MeasurementMethod.ResultsId);
        var newAttachmentsDocument = new AttachmentsDocument();
        newAttachmentsDocument.Id = attachmentsDocumentId;
        MeasurementInfo.MeasurementMethod.AttachmentsId = attachmentsDocumentId;
        return newAttachmentsDocument;
    }

    // ReSharper disable once UnusedMember.Global
    public virtual void CreateCsv(Stream stream, string csvSeparator)
    {
        // AutoFlush pushes every line to the stream as it is written. The writer is never disposed
        // here, so the caller's stream stays open after the export.
        var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };

        // Each header line fills two columns. Blank lines separate the export time and test-object
        // block from the inspection block, and that block from the results.
        CsvWriteHeaderLine(writer, csvSeparator, "Export Time", FormatHelpers.DateTimeToString(DateTimeOffset.Now));
        CsvWriteTestObjectHeader(writer, csvSeparator);
        writer.WriteLine();
        CsvWriteInspectionHeader(writer, csvSeparator);
        writer.WriteLine();
        CsvWriteResults(writer, csvSeparator);
    }

    /// <summary>
    /// Writes a two-column row of quoted title and quoted value; a null value becomes an empty
    /// quoted field.
    /// </summary>
    protected void CsvWriteHeaderLine(StreamWriter writer, string csvSeparator, string title, string? value)
    {
        // ReSharper disable once UseStringInterpolation
        writer.WriteLine(AddDoubleQuotes(title) + csvSeparator + AddDoubleQuotes(value ?? String.Empty));
    }

    // ReSharper disable once UnusedMember.Global
    protected void CsvWriteTableLine(StreamWriter writer, string csvSeparator, IEnumerable<string> columnValues)
    {
        // ReSharper disable once UseStringInterpolation
        writer.WriteLine(csvSeparator + csvSeparator + String.Join(csvSeparator, columnValues.Select(AddDoubleQuotes)));
    }

    protected string AddDoubleQuotes(string value)
    {
        // Doubles every embedded quote and wraps the whole value in quotes, e.g. the value 5"x
        // becomes "5""x".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // ReSharper disable once UnusedMember.Global
    protected virtual void CsvWriteTestObjectHeader(StreamWriter writer, string csvSeparator)
    {
        CsvWriteHeaderLine(writer, csvSeparator, "Name", MeasurementInfo.TestObject.Name);
        CsvWriteHeaderLine(writer, csvSeparator, "Configuration", MeasurementInfo.TestObject.Configuration);
        CsvWriteHeaderLine(writer, csvSeparator, "Manufacturer", MeasurementInfo.TestObject.Manufacturer);
        CsvWriteHeaderLine(writer, csvSeparator, "Model", MeasurementInfo.TestObject.Model);
        CsvWriteHeaderLine(writer, csvSeparator, "Year Built", MeasurementInfo.TestObject.YearBuilt);
        CsvWriteHeaderLine(writer, csvSeparator, "S/N", MeasurementInfo.TestObject.SerialNumber);
        CsvWriteHeaderLine(writer, csvSeparator, "Location", MeasurementInfo.TestObject.Location);
        // Only line feeds are replaced by " / ", so multi-line remarks stay within one CSV row.
        CsvWriteHeaderLine(writer, csvSeparator, "Remarks", MeasurementInfo.TestObject.Remarks?.Replace("\n", " / "));
    }

    protected virtual void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
    {
        CsvWriteHeaderLine(writer, csvSeparator, "Inspection", MeasurementInfo.Inspection.Name);
        CsvWriteHeaderLine(writer, csvSeparator, "Weather", MeasurementInfo.Inspection.Weather);
        CsvWriteHeaderLine(writer, csvSeparator, "Remarks", MeasurementInfo.Inspection.Remarks?.Replace("\n", " / "));
        // Uses the same resolution as GetLastTestTime, which is null when neither the method nor
        // the results provide a time.
        CsvWriteHeaderLine(writer, csvSeparator, "Measuring Time", FormatHelpers.DateTimeToString(GetLastTestTime()));
    }

    protected virtual void CsvWriteResults(StreamWriter writer, string csvSeparator)
    {
        // overridden in derived classes
    }

    /// <summary>
    /// Prints the measurement results on a thermal printer if supported.
    /// </summary>
    /// <param name="printer">Printer instance.</param>
    /// <param name="printParameters">Parameters to determine page layout and visible content.</param>
    /// <exception cref="InvalidOperationException">Thrown when not overridden in derived classes.</exception>
    public virtual void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters)
    {
        throw new InvalidOperationException("Printing not available.");
    }

    /// <summary>
    /// Create result-document ID from inspection document ID.
    /// Note: this should be done when creating the results document.
    /// </summary>
    public static string CreateResultsDocumentId(string inspectionDocumentId, string abbreviatedName, Guid resultsGuid)
    {
        if (String.IsNullOrWhiteSpace(inspectionDocumentId))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(inspectionDocumentId));
        }

        if (String.IsNullOrWhiteSpace(abbreviatedName))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(abbreviatedName));
        }

        // For example, inspection ID insp.1 and name WR give insp.1.results_WR_<guid>.
        // ExtractGuidFromResultsId can read that GUID back only when the whole ID has exactly
        // three dot-separated parts and the name contains no underscore.
        return $"{inspectionDocumentId}.results_{abbreviatedName}_{resultsGuid}";
    }

    /// <summary>
    /// Create attachments-document ID from results document ID.
    /// Note: this should be done when creating the attachments document.
    /// </summary>
    public static string CreateAttachmentsDocumentId(string resultsId)
    {
        if (String.IsNullOrWhiteSpace(resultsId))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(resultsId));
        }
        // The suffix adds one more dot-separated part, so an attachments ID has one part more than
        // its results ID.
        return resultsId + ".attachments";
    }

    /// <summary>
    /// Extracts the GUID value from a results ID consisting of three dot-separated parts,
    /// the last of which has the form results_name_guid.
    /// A new GUID is returned when no GUID can be extracted.
    /// </summary>
    /// <param name="resultsId">A string resultsId.</param>
    /// <returns>GUID value.</returns>
    public static Guid ExtractGuidFromResultsId(string? resultsId)
    {
        if (String.IsNullOrWhiteSpace(resultsId)) return Guid.NewGuid();
        var idParts = resultsId.Split('.');
        // An inspection ID without a dot, e.g. insp giving insp.results_WR_<guid>, produces only
        // two parts, and a new GUID is returned instead.
        if (idParts.Length == 3)
        {
            var guidParts = idParts[2].Split('_');
            if (guidParts.Length == 3 && Guid.TryParse(guidParts[2], out var guid))
            {
                return guid;
            }
        }
        return Guid.NewGuid();
    }

    public string GetTapLabel(int windingIndex, int? tapIndex)
    {
        // A test object that is not a TransformerModel gets an empty label rather than the unknown
        // tap's label.
        if (MeasurementInfo.TestObject is not TransformerModel transformer)
        {
            return String.Empty;
        }
        // Returns the unknown tap's label when the winding index is past the end, the tap index is
        // null, or the tap index is past that winding's tap count. For example, with 2 windings,
        // winding index 2 yields the unknown label.
        return windingIndex < transformer.Windings.Length
               && tapIndex is { } index
               && index < transformer.Windings[windingIndex].Taps.Length
            ? transformer.Windings[windingIndex].Taps[index].Label
            : TransformerTap.Unknown.Label;
    }

    public string GetHSideTapLabel(int? tapIndex)
    {
        // The side's winding index is read from MeasurementInfo, so these helpers also need
        // Initialize to have run.
        return GetTapLabel(MeasurementInfo.HSideWindingIndex, tapIndex);
    }

    public string GetXSideTapLabel(int? tapIndex)
    {
        return GetTapLabel(MeasurementInfo.XSideWindingIndex, tapIndex);
    }
}
