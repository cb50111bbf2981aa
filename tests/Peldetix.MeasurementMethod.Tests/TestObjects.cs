/*
 * Test objects as the client stores them, and a measurement info built the way the server does:
 * the kind's factory creates the method for the test plan of a stored inspection.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.PowerTransformer.DbModels;
using System.Drawing;
using System.Text;
using Xunit;

namespace Peldetix.MeasurementMethod.Tests;

/// <summary>
/// Test data for the method factories: a fixed Dyn5 transformer, and measurement infos whose
/// inspection holds one test plan with the method model the factory created.
/// </summary>
internal static class TestObjects
{
    /// <summary>
    /// A three-phase Dyn5 transformer, 10 kV / 400 V, with a three-tap changer on the H side.
    /// </summary>
    public static PowerTransformerModel Dyn5() => new()
    {
        Name = "T-Dyn5",
        Manufacturer = "ACME",
        PhaseCount = 3,
        MaxRatedPower = 630,
        NamingScheme = NamingScheme.IecNamingScheme,
        Windings =
        [
            new TransformerWinding
            {
                // The H side is the delta winding, with three taps of 10500, 10000 and 9500 V and
                // an on-load changer; the X side is a star with neutral, shifted by the 5 of Dyn5.
                Enabled = true,
                WindingType = WindingType.Delta,
                Taps =
                [
                    new TransformerTap { Label = "1", RatedVoltage = 10500 },
                    new TransformerTap { Label = "2", RatedVoltage = 10000 },
                    new TransformerTap { Label = "3", RatedVoltage = 9500 }
                ],
                TapChanger = new TapChanger { Type = TapChangerType.OnLoad }
            },
            new TransformerWinding
            {
                Enabled = true,
                WindingType = WindingType.StarNull,
                PhaseDisplacement = 5,
                Taps = [new TransformerTap { Label = "1", RatedVoltage = 400 }]
            }
        ]
    };

    /// <summary>
    /// The factory builds the info from a plan holding only the two winding indices; for Dyn5 the
    /// defaults 0 and 1 pick the delta as H and the star as X, and the cast throws if the factory
    /// returns another info type.
    /// </summary>
    public static TransformerMethodInfo MethodInfo(TransformerModel transformer, int hSideWindingIndex = 0, int xSideWindingIndex = 1) =>
        (TransformerMethodInfo)PowerTransformerFactory.Instance.CreateTestObjectInfo(transformer,
            new TestPlan { HSideWindingIndex = hSideWindingIndex, XSideWindingIndex = xSideWindingIndex });

    public static MeasurementInfo CreateMeasurementInfo(IMeasurementMethodFactory factory, TransformerMethodInfo methodInfo, params LicenseOption[] validOptions)
    {
        // The factory returns null when the valid options lack what the kind needs (WR without the
        // firmware option, for example), so the assert fails early and the inspection never holds
        // a null model.
        var method = factory.CreateNewMethod(methodInfo, validOptions);
        Assert.NotNull(method);
        // The plan copies the info's winding indices, so the stored plan and the method info
        // describe the same winding pair, and the new model is its only measurement.
        var inspection = new InspectionModel
        {
            Id = "testobject:1.inspection:1",
            Name = "Commissioning",
            Weather = "Sunny",
            Remarks = "line 1\nline 2",
            DeviceType = "DX",
            DeviceSerialNumber = "123-456",
            TestPlans = [new TestPlan { HSideWindingIndex = methodInfo.HSideWindingIndex, XSideWindingIndex = methodInfo.XSideWindingIndex, Measurements = [method] }]
        };
        return new MeasurementInfo(methodInfo, inspection, 0, 0);
    }
}

/// <summary>
/// Keeps what a thermal print writes, line by line.
/// </summary>
internal sealed class RecordingPrinter : IPrinter
{
    /// <summary>
    /// Holds the text of the current line until NL or FF records it; Reset drops it without
    /// recording.
    /// </summary>
    private readonly StringBuilder _line = new();

    /// <summary>
    /// Finished lines in print order, blank lines included.
    /// </summary>
    public List<string> Lines { get; } = [];
    /// <summary>
    /// Counted by both WriteBitmap overloads alike; the image itself is not kept.
    /// </summary>
    public int Bitmaps { get; private set; }
    /// <summary>
    /// Starts at 32 and changes only through SetFont.
    /// </summary>
    public int CharsPerLine { get; private set; } = 32;

    public void Reset() => _line.Clear();
    public void Write(string text) => _line.Append(text);
    public void NL()
    {
        // Added even when empty, so an empty NL still shows up as a line.
        Lines.Add(_line.ToString());
        _line.Clear();
    }

    /// <summary>
    /// Chars42 gives 42, Chars16 gives 16, and any other font falls back to 32.
    /// </summary>
    public void SetFont(PrinterFont font) => CharsPerLine = font switch
    {
        PrinterFont.Chars42 => 42,
        PrinterFont.Chars16 => 16,
        _ => 32
    };

    /// <summary>
    /// Alignment is ignored, so recorded lines hold the text without padding.
    /// </summary>
    public void SetAlign(TextHorAlign align) { }
    public void WriteBitmap(Bitmap bitmap) => Bitmaps++;
    public void WriteBitmap(Bitmap bitmap, BitmapScale scale, BitmapRotation rotation) => Bitmaps++;
    /// <summary>
    /// A form feed records the pending text like NL, so a print that ends without NL still keeps
    /// its last line.
    /// </summary>
    public void FF() => NL();
}
