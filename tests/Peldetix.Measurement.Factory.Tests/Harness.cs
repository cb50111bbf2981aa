/*
 * Test plumbing: test objects of each kind, a controller that records hub messages and saved
 * documents, and methods built from a kind's factory the way the server does (method type from
 * MethodFactory, constructed with its services, Initialize with the measurement info from
 * MeasurementFactory, then LoadResultsAsync).
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Device;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer.DbModels;

namespace Peldetix.Measurement.Factory.Tests;

/// <summary>
/// Stands in for the server's measurement control in factory tests: both licence queries answer
/// from validOptions, hub messages are queued, and saving stores nothing.
/// </summary>
internal sealed class RecordingControl(params LicenseOption[] validOptions) : IMeasurementControl
{
    /// <summary>
    /// A ConcurrentQueue because methods send messages from their own queue while the test reads
    /// them.
    /// </summary>
    public ConcurrentQueue<(string Type, object Message)> Messages { get; } = new();

    public RunControlDto RunControl { get; } = new() { RunVisible = true };
    public bool IsMeasurementRunning => false;

    public Task UpdateRecentMeasurementAsync(RecentMeasurement recentMeasurement) => Task.CompletedTask;
    public bool IsOptionActive(LicenseOption option) => validOptions.Contains(option);
    public ICollection<LicenseOption> GetValidOptions() => validOptions;
    /// <summary>
    /// Every save returns an empty id.
    /// </summary>
    public Task<string> SaveDocumentAsync<T>(T value) where T : IRepositoryEntry => Task.FromResult(string.Empty);
    public void SendHubMessage(string type, object message) => Messages.Enqueue((type, message));
    /// <summary>
    /// Returns the document's own id, or an empty string when it has none.
    /// </summary>
    public Task<string> UpdateAndSaveDocumentAsync(DocumentBase document) => Task.FromResult(document.Id ?? string.Empty);

    /// <summary>
    /// As the server does for a method without stored results: new results are created and set.
    /// </summary>
    public Task LoadResultsAsync(IResultProvider resultprovider)
    {
        // Every method starts with fresh results; nothing stored is ever read.
        resultprovider.SetResults(resultprovider.CreateNewResults());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Results are processed on the method's queue, so the test waits for the message it sends.
    /// </summary>
    public async Task<T> WaitForMessageAsync<T>(string type, int count = 1)
    {
        // Polls up to 500 times at 10 ms, about 5 s; count is 1-based, so count 2 returns the
        // second message of that type, and a wrong T throws InvalidCastException.
        for (int i = 0; i < 500; i++)
        {
            var messages = Messages.Where(x => x.Type == type).ToList();
            if (messages.Count >= count)
            {
                return (T)messages[count - 1].Message;
            }

            await Task.Delay(10);
        }

        throw new TimeoutException($"No hub message '{type}' #{count}.");
    }
}

/// <summary>
/// A meter service that does nothing and always reports itself inactive.
/// </summary>
internal sealed class NoMeters : IMeterService
{
    public bool IsActive => false;
    public void Activate(params MeterParameter[] meterParameters) { }
    public void Activate(IEnumerable<MeterParameter> meterParameters) { }
    public void Deactivate() { }
    public void UpdateLabel(int index, string newLabel) { }
    public void UpdateLabel(int index, string newLabel, double newValue) { }
    public void UpdateValue(int index, double value) { }
    public void UpdateValues(IEnumerable<double> values) { }
    public void Dispose() { }
}

internal static class Harness
{
    /// <summary>
    /// Every licence option, so Inspection creates methods without licence limits.
    /// </summary>
    public static readonly LicenseOption[] AllOptions = Enum.GetValues<LicenseOption>();

    /// <summary>
    /// Lazy's default thread-safe mode runs MeasurementFactory.Initialize once, even when tests run
    /// in parallel.
    /// </summary>
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        MeasurementFactory.Initialize();
        return true;
    });

    /// <summary>
    /// The server initialises the registries once at startup.
    /// </summary>
    public static void InitializeOnce() => _ = Initialized.Value;

    /// <summary>
    /// No voltages give one 1000 V tap; labels are 1-based, e.g. Winding(Star, 110000, 115500)
    /// gives tap "1" at 110000 V and tap "2" at 115500 V.
    /// </summary>
    public static TransformerWinding Winding(WindingType type, params double[] tapVoltages) => new()
    {
        Enabled = true,
        WindingType = type,
        TemperatureCoefficient = 234.5,
        Taps = (tapVoltages.Length == 0 ? [1000.0] : tapVoltages)
            .Select((voltage, i) => new TransformerTap { Label = (i + 1).ToString(), RatedVoltage = voltage }).ToArray()
    };

    public static T Transformer<T>(params TransformerWinding[] windings) where T : TransformerModel, new() => new()
    {
        // The fixed id matches the "testobject_1." prefix of the inspection id built below.
        Id = "testobject_1",
        PhaseCount = 3,
        MaxRatedPower = 1000.0,
        ReferenceTemperature = 75.0,
        Windings = windings
    };

    /// <summary>
    /// Yy0, 110 kV (and 115.5 kV) against 11 kV.
    /// </summary>
    public static PowerTransformerModel PowerTransformer() =>
        Transformer<PowerTransformerModel>(Winding(WindingType.Star, 110000, 115500), Winding(WindingType.Star, 11000));

    /// <summary>
    /// One inspection whose single test plan holds the given methods, each as the factory of its
    /// kind creates it.
    /// </summary>
    public static InspectionModel Inspection(TestObjectModel testObject, params MeasurementKind[] kinds)
    {
        // Winding 0 is the H side and winding 1 the X side, so the test object needs at least two
        // windings.
        var testPlan = new TestPlan { HSideWindingIndex = 0, XSideWindingIndex = 1 };
        var methodInfo = TestObjectFactory.CreateTestObjectInfo(testObject, testPlan);
        foreach (var kind in kinds)
        {
            // Methods are added in the order of kinds, so a kind's position in the arguments is
            // its method index.
            testPlan.Measurements.Add(MeasurementFactory.CreateNewMethod(kind, methodInfo, AllOptions)!);
        }

        return new InspectionModel { Id = "testobject_1.inspection_1", TestPlans = [testPlan] };
    }

    public static async Task<TestObjectMethodBase> CreateMethodAsync(MeasurementInfo info, RecordingControl control)
    {
        // The method type must have exactly one constructor; Single throws otherwise.
        var constructor = MethodFactory.GetMeasurementMethodType(info.MeasurementMethod.Kind).GetConstructors().Single();
        // Each constructor parameter gets the recording control, a NoMeters, or a NullLogger<T> of
        // the asked type; any other service throws InvalidOperationException naming it.
        var arguments = constructor.GetParameters().Select(parameter => parameter.ParameterType switch
        {
            { } t when t == typeof(IMeasurementControl) => control,
            { } t when t == typeof(IMeterService) => new NoMeters(),
            { IsGenericType: true } t when t.GetGenericTypeDefinition() == typeof(ILogger<>) =>
                Activator.CreateInstance(typeof(NullLogger<>).MakeGenericType(t.GetGenericArguments())),
            var t => throw new InvalidOperationException($"No service {t}.")
        }).ToArray();

        var method = (TestObjectMethodBase)constructor.Invoke(arguments);
        // The state is sized by the test object's winding count, and results are loaded only after
        // Initialize, in the server's order.
        method.Initialize(info, new TestObjectState(info.TestObject.Id, info.TestObject.WindingCount()), DeviceControlDev.GetInstance());
        await method.LoadResultsAsync();
        return method;
    }

    public static TableData GetTable(IResultProvider provider, string viewName)
    {
        // The view name must match exactly one view of the results.
        var view = provider.GetResults().Views.Single(x => x.Name == viewName);
        // The view is generated synchronously so its TableData is filled before it is read.
        view.Generate!(CancellationToken.None);
        return view.TableData!;
    }
}

/// <summary>
/// Keeps what a thermal print writes, line by line.
/// </summary>
internal sealed class RecordingPrinter : Peldetix.Device.Driver.Lib.Printer.IPrinter
{
    /// <summary>
    /// Holds the text of the current line until NL moves it into Lines.
    /// </summary>
    private readonly System.Text.StringBuilder _line = new();

    public List<string> Lines { get; } = [];
    /// <summary>
    /// Reports a 42-character line width to whatever lays out the print.
    /// </summary>
    public int CharsPerLine => 42;
    public void Reset() => _line.Clear();
    public void Write(string text) => _line.Append(text);
    public void NL()
    {
        Lines.Add(_line.ToString());
        _line.Clear();
    }

    /// <summary>
    /// Fonts, alignment and bitmaps are ignored; only text is recorded.
    /// </summary>
    public void SetFont(Peldetix.Device.Driver.Lib.Printer.PrinterFont font) { }
    public void SetAlign(Peldetix.Device.Driver.Lib.Printer.TextHorAlign align) { }
    public void WriteBitmap(System.Drawing.Bitmap bitmap) { }
    public void WriteBitmap(System.Drawing.Bitmap bitmap, Peldetix.Device.Driver.Lib.Printer.BitmapScale scale, Peldetix.Device.Driver.Lib.Printer.BitmapRotation rotation) { }
    /// <summary>
    /// A form feed ends the current line the same way NL does.
    /// </summary>
    public void FF() => NL();
}
