/*
 * Renders ReportData as a PDF with MigraDoc: the test object's nameplate, the inspection, and one
 * chapter per report measurement with its settings, result tables and graphs. The kinds'
 * Report…Measurement classes hold preformatted strings, so each chapter is laid out from the
 * measurement's own properties: top-level values, the Settings object and the connections form
 * the settings page, the other objects and lists the results page, and the Graph lists (JPEGs made
 * by GraphCreator) the graphs page. ReportParameters.MethodParameters decides, per method short
 * name, which of these pages are printed; a method without an entry is printed in full.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using Peldetix.Measurement.Factory;
using Peldetix.MeasurementMethod.MagneticBalance.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistance.Report;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.Service.Report.Data;

namespace Peldetix.Service.Report;

/// <summary>
/// Keeps no per-call state: the only fields are static read-only values, and every document is
/// built in locals of one call. Each chapter's layout comes from reflecting over the measurement's
/// runtime type, so adding a property to a report measurement class adds it to the PDF without
/// changes here.
/// </summary>
public class ReportService : IReportService
{
    private const string FontName = "DejaVu Sans";
    private const string TitleStyle = "ReportTitle";
    private static readonly Unit Margin = Unit.FromCentimeter(1.5);
    /// <summary>
    /// 29.7 cm is the A4 width in landscape, so 29.7 − 2 × 1.5 = 26.7 cm is left between the side
    /// margins. AddTable divides this width among its columns, so it must change together with
    /// Margin or the orientation.
    /// </summary>
    private static readonly Unit ContentWidth = Unit.FromCentimeter(29.7 - 2 * 1.5);

    /// <summary>
    /// Flags that tell how to lay out a table rather than values to print.
    /// </summary>
    private static readonly HashSet<string> LayoutFlags = ["AddAbsoluteVoltageTable", "DisplayTaps"];

    /// <summary>
    /// Names of the base class's public properties, computed once. GetOwnProperties drops any kind
    /// property with one of these names, because AddMeasurement prints the base values in each
    /// chapter's header table itself.
    /// </summary>
    private static readonly HashSet<string> BaseMeasurementProperties =
        typeof(ReportMeasurement).GetProperties().Select(x => x.Name).ToHashSet();

    public async Task GeneratePdfReportAsync(Stream stream, ReportData reportData)
    {
        // Rendering is CPU work; the finished document is then written to the caller's stream.
        var pdf = await Task.Run(() => RenderPdf(reportData)).ConfigureAwait(false);
        // The whole PDF is rendered into memory first, and only then written to the stream in one
        // call. Nothing here flushes or seeks the stream.
        await stream.WriteAsync(pdf).ConfigureAwait(false);
    }

    private static byte[] RenderPdf(ReportData reportData)
    {
        // Must run before rendering, because the renderer looks up fonts through
        // GlobalFontSettings. Only the first call in the process sets a resolver; every later call
        // just takes the lock and finds one set.
        ReportFontResolver.Install();

        var renderer = new PdfDocumentRenderer { Document = CreateDocument(reportData) };
        // Lays out all pages. This fills the PdfDocument read below and resolves the page and
        // page-count fields in the footer.
        renderer.RenderDocument();

        using var memory = new MemoryStream();
        // Passing false keeps PDFsharp from closing the stream. The using declaration disposes it
        // after ToArray has copied the bytes.
        renderer.PdfDocument.Save(memory, false);
        return memory.ToArray();
    }

    private static Document CreateDocument(ReportData reportData)
    {
        var parameters = reportData.Parameters;
        var testObject = reportData.TestObject;
        var inspection = reportData.Inspection;

        var document = new Document();
        // Trim removes the trailing space when the name is empty: "Test report " becomes "Test
        // report".
        document.Info.Title = $"Test report {testObject.Name}".Trim();
        SetStyles(document);

        var section = document.AddSection();
        section.PageSetup = document.DefaultPageSetup.Clone();
        // The clone carries the default's portrait width and height, which would win over the
        // orientation set below.
        section.PageSetup.ResetPageSize();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = Orientation.Landscape;
        section.PageSetup.LeftMargin = Margin;
        section.PageSetup.RightMargin = Margin;
        section.PageSetup.TopMargin = Unit.FromCentimeter(2);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.8);

        // Name and inspection are three spaces apart. Trim drops the gap when one side is empty,
        // e.g. "" and "Insp 1" give "Insp 1".
        var header = section.Headers.Primary.AddParagraph($"{testObject.Name}   {inspection.Name}".Trim());
        header.Format.Font.Size = 8;
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Font.Size = 8;
        // A date is followed by three spaces; a null or empty date adds empty text. The footer
        // then reads e.g. "Page 3 / 12".
        footer.AddText(string.IsNullOrEmpty(parameters.ReportDate) ? string.Empty : parameters.ReportDate + "   ");
        footer.AddText("Page ");
        footer.AddPageField();
        footer.AddText(" / ");
        footer.AddNumPagesField();

        section.AddParagraph("Test report", TitleStyle);

        // The nameplate chapter is optional. The inspection table and the measurement chapters
        // below are always added.
        if (parameters.IsNameplateVisible)
        {
            AddTestObject(section, testObject, parameters);
        }

        AddInspection(section, inspection, parameters);

        // Chapters follow GetMeasurements' order. Method parameters are looked up by short name,
        // so all measurements of one method share the same page choices.
        foreach (var measurement in GetMeasurements(inspection))
        {
            AddMeasurement(section, measurement, GetMethodParameters(parameters, measurement.MethodShortName));
        }

        return document;
    }

    private static void SetStyles(Document document)
    {
        // Setting the font and size on Normal reaches the title style, which is added on Normal
        // below. The font resolver serves the DejaVu files for whatever family is asked for.
        var normal = document.Styles[StyleNames.Normal]!;
        normal.Font.Name = FontName;
        normal.Font.Size = 9;

        var title = document.Styles.AddStyle(TitleStyle, StyleNames.Normal);
        title.Font.Size = 18;
        title.Font.Bold = true;
        title.ParagraphFormat.SpaceAfter = Unit.FromPoint(12);

        var heading1 = document.Styles[StyleNames.Heading1]!;
        heading1.Font.Size = 14;
        heading1.Font.Bold = true;
        heading1.ParagraphFormat.SpaceBefore = Unit.FromPoint(14);
        heading1.ParagraphFormat.SpaceAfter = Unit.FromPoint(6);
        // KeepWithNext keeps a heading on the same page as the table or paragraph that follows it.
        heading1.ParagraphFormat.KeepWithNext = true;

        var heading2 = document.Styles[StyleNames.Heading2]!;
        heading2.Font.Size = 11;
        heading2.Font.Bold = true;
        heading2.ParagraphFormat.SpaceBefore = Unit.FromPoint(10);
        heading2.ParagraphFormat.SpaceAfter = Unit.FromPoint(4);
        heading2.ParagraphFormat.KeepWithNext = true;

        var heading3 = document.Styles[StyleNames.Heading3]!;
        heading3.Font.Size = 9;
        heading3.Font.Bold = true;
        heading3.ParagraphFormat.SpaceBefore = Unit.FromPoint(6);
        heading3.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);
        heading3.ParagraphFormat.KeepWithNext = true;
    }

    private static void AddTestObject(Section section, ReportTestObject testObject, ReportParameters parameters)
    {
        section.AddParagraph("Test object", StyleNames.Heading1);

        // Rows print in list order. A null value gives an empty cell in AddKeyValueTable. The
        // configuration string is shown under "Vector group" only when vector groups are switched
        // on.
        var rows = new List<(string, string?)>
        {
            ("Name", testObject.Name),
            ("Kind", testObject.Kind),
            ("Manufacturer", testObject.Manufacturer),
            ("Model", testObject.Model),
            ("Serial number", testObject.SerialNumber),
            ("Year built", testObject.YearBuilt),
            ("Location", testObject.Location),
            ("Phases", testObject.PhaseCount)
        };
        if (parameters.ShowNameplateVectorGroups)
        {
            rows.Add(("Vector group", testObject.Configuration));
        }

        rows.Add(("Max. rated power", testObject.MaxRatedPower));
        rows.Add(("Reference temperature", testObject.ReferenceTemperature));
        rows.Add(("Remarks", testObject.Remarks));
        AddKeyValueTable(section, rows);

        // The column list and each row's values are built under the same flags in the same order,
        // so the cells line up. Changing one without the other shifts every later column.
        if (parameters.ShowNameplateWindings && testObject.Windings.Count > 0)
        {
            section.AddParagraph("Windings", StyleNames.Heading3);
            var columns = new List<string> { "Winding", "Type" };
            if (parameters.ShowNameplateVectorGroups)
            {
                columns.Add("Vector group");
            }

            columns.AddRange(["Rated voltage", "Taps"]);
            if (parameters.ShowNameplatePhaseShifting)
            {
                columns.Add("Phase shift angle");
            }

            var rowValues = testObject.Windings.Select(winding =>
            {
                var values = new List<string> { winding.Name, winding.WindingType };
                if (parameters.ShowNameplateVectorGroups)
                {
                    values.Add(winding.VectorGroup);
                }

                values.AddRange([winding.RatedVoltage, winding.TapCount]);
                if (parameters.ShowNameplatePhaseShifting)
                {
                    values.Add(winding.PhaseShiftAngle);
                }

                // The cast is needed so the list matches AddTable's IList<IList<string>>
                // parameter.
                return (IList<string>)values;
            }).ToList();
            AddTable(section, columns, rowValues);
        }
    }

    private static void AddInspection(Section section, ReportInspection inspection, ReportParameters parameters)
    {
        section.AddParagraph("Inspection", StyleNames.Heading1);
        // Type and serial number are joined and trimmed, e.g. "" and "SN1" give "SN1". The
        // temperature unit comes from the report parameters, not from the inspection.
        AddKeyValueTable(section, new List<(string, string?)>
        {
            ("Name", inspection.Name),
            ("Modified at", inspection.ModifiedAt),
            ("Device", $"{inspection.DeviceType} {inspection.DeviceSerialNumber}".Trim()),
            ("Weather", inspection.Weather),
            ("Remarks", inspection.Remarks),
            ("Temperature unit", parameters.TemperatureUnit)
        });
    }

    /// <summary>
    /// The measurements in the order of the inspection's lists, one list per method kind.
    /// </summary>
    private static IEnumerable<ReportMeasurement> GetMeasurements(ReportInspection inspection)
    {
        // The chapter order is fixed by this chain, kind by kind. Within a kind, the order is that
        // of the inspection's list. Starting from an empty sequence keeps every kind on an equal
        // line.
        return Enumerable.Empty<ReportMeasurement>()
            .Concat(inspection.TurnsRatioMeasurements)
            .Concat(inspection.WindingResistanceMeasurements)
            .Concat(inspection.MagneticBalanceMeasurements)
            .Concat(inspection.WrIntervalMeasurements)
            .Concat(inspection.WrAutoMeasurements)
            .Concat(inspection.DemagMeasurements)
            .Concat(inspection.SciMeasurements)
            .Concat(inspection.DrmMeasurements)
            .Concat(inspection.FrslMeasurements)
            .Concat(inspection.TrpsMeasurements)
            .Concat(inspection.WrpsMeasurements)
            .Concat(inspection.HrtMeasurements);
    }

    private static ReportMethodParameters GetMethodParameters(ReportParameters parameters, string methodShortName)
    {
        // An entry that is present but null is treated as missing.
        if (parameters.MethodParameters.TryGetValue(methodShortName, out var methodParameters) && methodParameters != null)
        {
            return methodParameters;
        }

        // The fallback switches on the chapter and all three pages. Every measurement of a method
        // without an entry is therefore printed in full.
        return new ReportMethodParameters
        {
            IsVisible = true,
            IsSettingsPageVisible = true,
            IsResultsPageVisible = true,
            IsGraphsPageVisible = true
        };
    }

    private static void AddMeasurement(Section section, ReportMeasurement measurement, ReportMethodParameters methodParameters)
    {
        // With IsVisible off, nothing of the measurement is added, not even its heading or header
        // table.
        if (!methodParameters.IsVisible)
        {
            return;
        }

        // An empty or null title falls back to the kind. A title "A" with short name "B" gives the
        // heading "A (B)".
        var title = string.IsNullOrEmpty(measurement.Title) ? measurement.Kind : measurement.Title;
        section.AddParagraph($"{title} ({measurement.MethodShortName})", StyleNames.Heading1);
        AddKeyValueTable(section, new List<(string, string?)>
        {
            ("H side", FormatWindingInfo(measurement.HSideWindingInfo)),
            ("X side", FormatWindingInfo(measurement.XSideWindingInfo)),
            ("Test count", measurement.TestCount.ToString(CultureInfo.InvariantCulture)),
            ("Last test", measurement.LastTestTime)
        });

        // The magnetic balance's absolute voltages are printed only when asked for.
        var hiddenColumns = measurement is ReportMbMeasurement { AddAbsoluteVoltageTable: false }
            ? new HashSet<string> { "VoltageA", "VoltageB", "VoltageC" }
            : new HashSet<string>();
        // GetReadableProperties drops the LayoutFlags names, so AddAbsoluteVoltageTable and
        // DisplayTaps are never printed as values. They are read through the type patterns here
        // and in AddList instead.
        var properties = GetOwnProperties(measurement.GetType());
        // The own properties are split three ways without overlap: graph lists first, then
        // settings among the rest, then results as everything left. Each property therefore
        // appears on at most one page. The hidden columns are passed to both pages.
        var graphs = properties.Where(x => typeof(IEnumerable<Graph>).IsAssignableFrom(x.PropertyType)).ToList();
        var settings = properties.Where(x => !graphs.Contains(x) && IsSettingsProperty(x)).ToList();
        var results = properties.Where(x => !graphs.Contains(x) && !settings.Contains(x)).ToList();

        if (methodParameters.IsSettingsPageVisible && settings.Count > 0)
        {
            section.AddParagraph("Settings", StyleNames.Heading2);
            AddProperties(section, "Settings", measurement, settings, hiddenColumns);
        }

        if (methodParameters.IsResultsPageVisible && results.Count > 0)
        {
            section.AddParagraph("Results", StyleNames.Heading2);
            AddProperties(section, "Results", measurement, results, hiddenColumns);
        }

        if (methodParameters.IsGraphsPageVisible)
        {
            // A null graph list contributes nothing, and null graphs or graphs with no bytes are
            // skipped. The "Graphs" heading is added only when at least one image remains.
            var graphList = graphs
                .SelectMany(x => (IEnumerable<Graph>?)x.GetValue(measurement) ?? Enumerable.Empty<Graph>())
                .Where(x => x?.Data is { Length: > 0 })
                .ToList();
            if (graphList.Count > 0)
            {
                section.AddParagraph("Graphs", StyleNames.Heading2);
                foreach (var graph in graphList)
                {
                    var paragraph = section.AddParagraph();
                    // KeepTogether stops a graph's paragraph from being split across a page break.
                    paragraph.Format.KeepTogether = true;
                    var image = paragraph.AddImage("base64:" + Convert.ToBase64String(graph.Data));
                    // Images are 20 cm wide out of the 26.7 cm content width. LockAspectRatio
                    // makes the height follow the JPEG's proportions.
                    image.Width = Unit.FromCentimeter(20);
                    image.LockAspectRatio = true;
                }
            }
        }
    }

    /// <summary>
    /// The settings page holds the measurement's own plain values, its Settings object and its
    /// connections; everything else but the graphs is a result.
    /// </summary>
    private static bool IsSettingsProperty(PropertyInfo property)
    {
        // Nullable types are unwrapped by IsScalar, so an int? property counts as a plain value. A
        // list or object property goes to the results page unless it is named Settings or
        // ConnectionInfos.
        return IsScalar(property.PropertyType)
               || property.Name == "Settings"
               || property.Name == "ConnectionInfos";
    }

    /// <summary>
    /// Plain values go into one two-column table; each object or list gets its own heading, except
    /// an object named like the page itself (Settings on the settings page).
    /// </summary>
    private static void AddProperties(Section section, string pageTitle, object owner, IEnumerable<PropertyInfo> properties,
        ISet<string> hiddenColumns)
    {
        // Plain values are buffered and flushed before each list or object. This keeps them in
        // property order around the tables. For example, scalar A, list B and scalar C give a
        // table [A], heading B with its list, then a table [C]. Flushing an empty buffer adds
        // nothing.
        var scalars = new List<(string, string)>();
        foreach (var property in properties)
        {
            var value = property.GetValue(owner);
            // The scalar check comes first because a string is also IEnumerable. Without it,
            // strings would take the list branch.
            if (IsScalar(property.PropertyType))
            {
                scalars.Add((ToLabel(property.Name), FormatValue(value)));
            }
            else if (value is IEnumerable list)
            {
                // A null list fails both the IEnumerable test and the null test below, so it is
                // skipped with no heading.
                AddKeyValueTable(section, scalars);
                scalars.Clear();
                section.AddParagraph(ToLabel(property.Name), StyleNames.Heading3);
                AddList(section, list, GetItemType(property.PropertyType), hiddenColumns);
            }
            else if (value != null)
            {
                AddKeyValueTable(section, scalars);
                scalars.Clear();
                // Prevents a second "Settings" heading directly under the "Settings" page heading.
                if (ToLabel(property.Name) != pageTitle)
                {
                    section.AddParagraph(ToLabel(property.Name), StyleNames.Heading3);
                }

                // Only one level of the object is tabulated. Any object nested deeper is flattened
                // by FormatValue into comma-joined values, and byte arrays are left out.
                AddKeyValueTable(section, GetReadableProperties(value.GetType())
                    .Where(x => x.PropertyType != typeof(byte[]))
                    .Select(x => (ToLabel(x.Name), FormatValue(x.GetValue(value))))
                    .ToList());
            }
        }

        AddKeyValueTable(section, scalars);
    }

    /// <summary>
    /// Items with lists of their own (e.g. the results of one winding side) are printed as a line
    /// of their plain values followed by their tables; all other items form one table with a
    /// column per property. Columns that are empty in every row are left out, and so are the hidden
    /// ones: a winding side that does not display taps hides its tap labels.
    /// </summary>
    private static void AddList(Section section, IEnumerable list, Type itemType, ISet<string> hiddenColumns)
    {
        // Null items are dropped first. A list with only nulls prints "No results." like an empty
        // one.
        var items = list.Cast<object?>().Where(x => x != null).Cast<object>().ToList();
        if (items.Count == 0)
        {
            section.AddParagraph("No results.");
            return;
        }

        // The properties come from the declared item type, not from each item's runtime type. When
        // GetItemType falls back to object, there are no properties, and the table below ends up
        // with no columns and is not added.
        var properties = GetReadableProperties(itemType)
            .Where(x => x.PropertyType != typeof(byte[]) && !hiddenColumns.Contains(x.Name))
            .ToList();
        // Strings are kept out because IsScalar is checked before the IEnumerable test.
        var listProperties = properties.Where(x => !IsScalar(x.PropertyType) && typeof(IEnumerable).IsAssignableFrom(x.PropertyType)).ToList();
        if (listProperties.Count > 0)
        {
            var plainProperties = properties.Except(listProperties).ToList();
            foreach (var item in items)
            {
                // Only non-empty values are joined, e.g. "Side: H   Phase: A". An item whose plain
                // values are all empty gets a blank bold line.
                var line = string.Join("   ", plainProperties
                    .Select(x => (Label: ToLabel(x.Name), Value: FormatValue(x.GetValue(item))))
                    .Where(x => x.Value.Length > 0)
                    .Select(x => $"{x.Label}: {x.Value}"));
                var paragraph = section.AddParagraph(line);
                paragraph.Format.Font.Bold = true;
                paragraph.Format.SpaceBefore = Unit.FromPoint(4);
                paragraph.Format.KeepWithNext = true;
                // A fresh copy for each item keeps a TapLabel hidden for one side from leaking
                // into the next item or the caller's set.
                var innerHiddenColumns = new HashSet<string>(hiddenColumns);
                if (item is ReportWrSideResults { DisplayTaps: false })
                {
                    innerHiddenColumns.Add("TapLabel");
                }

                foreach (var listProperty in listProperties)
                {
                    if (listProperty.GetValue(item) is IEnumerable inner)
                    {
                        // Recursion follows the data. An inner item that holds lists of its own is
                        // printed again as lines followed by tables.
                        AddList(section, inner, GetItemType(listProperty.PropertyType), innerHiddenColumns);
                    }
                }
            }

            return;
        }

        var rows = items.Select(item => (IList<string>)properties.Select(x => FormatValue(x.GetValue(item))).ToList()).ToList();
        // A column is kept if any row has non-empty text in it. For example, with three properties
        // whose middle one is empty in every row, the table gets two columns. Every row has one
        // entry per property, so the indices are valid.
        var usedColumns = Enumerable.Range(0, properties.Count)
            .Where(column => rows.Any(row => row[column].Length > 0))
            .ToList();
        AddTable(section,
            usedColumns.Select(column => ToLabel(properties[column].Name)).ToList(),
            rows.Select(row => (IList<string>)usedColumns.Select(column => row[column]).ToList()).ToList());
    }

    private static void AddTable(Section section, IList<string> columns, IList<IList<string>> rows)
    {
        if (columns.Count == 0)
        {
            return;
        }

        var table = section.AddTable();
        table.Borders.Width = 0.5;
        // Columns share the width equally, e.g. 6 columns give 26.7 / 6 = 4.45 cm each. Above 10
        // columns the font shrinks to 6.5 pt so more text fits per cell.
        table.Format.Font.Size = columns.Count > 10 ? 6.5 : 8;
        var width = ContentWidth / columns.Count;
        foreach (var _ in columns)
        {
            table.AddColumn(width);
        }

        var header = table.AddRow();
        // HeadingFormat repeats this header row at the top of each page the table runs onto.
        header.HeadingFormat = true;
        header.Format.Font.Bold = true;
        header.Shading.Color = Colors.LightGray;
        for (var i = 0; i < columns.Count; i++)
        {
            header.Cells[i].AddParagraph(columns[i]);
        }

        foreach (var values in rows)
        {
            var row = table.AddRow();
            // Both bounds are checked: a short row leaves its last cells empty, and values beyond
            // the column count are dropped.
            for (var i = 0; i < columns.Count && i < values.Count; i++)
            {
                row.Cells[i].AddParagraph(values[i]);
            }
        }

        // An empty paragraph puts 4 pt of space between this table and whatever follows.
        section.AddParagraph().Format.SpaceAfter = Unit.FromPoint(4);
    }

    private static void AddKeyValueTable(Section section, IList<(string Key, string? Value)> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        var table = section.AddTable();
        // The two fixed columns take 6 + 14 = 20 cm, whatever the content width.
        table.AddColumn(Unit.FromCentimeter(6));
        table.AddColumn(Unit.FromCentimeter(14));
        foreach (var (key, value) in rows)
        {
            var row = table.AddRow();
            row.Cells[0].AddParagraph(key).Format.Font.Bold = true;
            row.Cells[1].AddParagraph(value ?? string.Empty);
        }

        section.AddParagraph().Format.SpaceAfter = Unit.FromPoint(4);
    }

    private static string FormatWindingInfo(ReportWindingInfo? windingInfo)
    {
        if (windingInfo == null)
        {
            return string.Empty;
        }

        // Empty parts are skipped, so a name "A" with type "B" gives "A B", and a missing type
        // gives just "A".
        return string.Join(" ", new[] { windingInfo.NameLong, windingInfo.Type }.Where(x => !string.IsNullOrEmpty(x)));
    }

    private static string FormatValue(object? value)
    {
        // Arm order matters. String comes before IEnumerable, and double and float come before
        // IFormattable so that they use the project's helpers. Enums and other numbers go through
        // IFormattable with the shared format provider. A DateTime of unspecified kind is taken as
        // local time. Any other object becomes its non-empty property values joined by ", ",
        // recursively.
        return value switch
        {
            null => string.Empty,
            string text => text,
            bool flag => flag.BooleanToString(),
            double number => number.DoubleToString(),
            float number => number.FloatToString(),
            DateTimeOffset time => FormatHelpers.DateTimeToString(time),
            DateTime time => FormatHelpers.DateTimeToString(new DateTimeOffset(time)),
            IFormattable formattable => formattable.ToString(null, FormatHelpers.FormatProvider),
            IEnumerable => string.Empty,
            _ => string.Join(", ", GetReadableProperties(value.GetType())
                .Select(x => FormatValue(x.GetValue(value)))
                .Where(x => x.Length > 0))
        };
    }

    private static bool IsScalar(Type type)
    {
        // decimal, DateTime and DateTimeOffset are not primitive types, so they are listed by
        // hand. Any other struct counts as non-scalar.
        var plain = Nullable.GetUnderlyingType(type) ?? type;
        return plain.IsPrimitive || plain.IsEnum || plain == typeof(string) || plain == typeof(decimal)
               || plain == typeof(DateTimeOffset) || plain == typeof(DateTime);
    }

    private static Type GetItemType(Type listType)
    {
        // An array gives its element type and a generic list its first type argument. A
        // non-generic collection gives object.
        return listType.IsArray
            ? listType.GetElementType()!
            : listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
    }

    /// <summary>
    /// The properties a kind adds to ReportMeasurement; a property hidden with `new` is taken once,
    /// from the most derived class.
    /// </summary>
    private static List<PropertyInfo> GetOwnProperties(Type measurementType)
    {
        return GetReadableProperties(measurementType)
            .Where(x => !BaseMeasurementProperties.Contains(x.Name))
            .ToList();
    }

    private static List<PropertyInfo> GetReadableProperties(Type type)
    {
        // Indexers are excluded because GetValue without index arguments would throw on them. A
        // property hidden with `new` comes back once per declaring class. Grouping by name and
        // taking the deepest declaring type keeps the derived one, e.g. depth 4 wins over the
        // base's depth 3.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(x => x.CanRead && x.GetIndexParameters().Length == 0 && !LayoutFlags.Contains(x.Name))
            .GroupBy(x => x.Name)
            .Select(group => group.OrderByDescending(x => GetDepth(x.DeclaringType)).First())
            .ToList();
    }

    private static int GetDepth(Type? type)
    {
        // Counts the type and every base type up to object. For class C : B, the depth is 3 (C, B,
        // object).
        var depth = 0;
        for (; type != null; type = type.BaseType)
        {
            depth++;
        }

        return depth;
    }

    /// <summary>
    /// "ActualPhDeviation" gives "Actual Ph Deviation", "TCIValue" gives "TCI Value".
    /// </summary>
    private static string ToLabel(string propertyName)
    {
        // The first alternative splits between a lowercase letter or digit and a capital, e.g.
        // "Value2Max" becomes "Value2 Max". The second splits before the last capital of an
        // acronym that is followed by a lowercase letter. AddProperties compares these labels with
        // the page title.
        return Regex.Replace(propertyName, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }
}
