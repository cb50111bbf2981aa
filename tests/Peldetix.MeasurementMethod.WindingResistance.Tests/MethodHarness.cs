/*
 * Test plumbing: joins a kind's factory, method and result provider the way the server does
 * (MeasurementServerFactory: method type from the factory, built with its constructor services,
 * Initialize with the measurement info, results created and set through the controller), with a
 * controller that records hub messages and saved documents in memory.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Text;
using Peldetix.Device.Driver.Lib.Printer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistance.Tests;

internal sealed class RecordingControl : IMeasurementControl
{
    private readonly ICollection<LicenseOption> _validOptions;

    public RecordingControl(params LicenseOption[] validOptions)
    {
        _validOptions = validOptions;
    }

    public ConcurrentQueue<(string Type, object Message)> Messages { get; } = new();
    public ConcurrentQueue<object> SavedDocuments { get; } = new();

    public RunControlDto RunControl { get; } = new() { RunVisible = true };
    public bool IsMeasurementRunning => false;

    public Task UpdateRecentMeasurementAsync(RecentMeasurement recentMeasurement) => Task.CompletedTask;
    public bool IsOptionActive(LicenseOption option) => _validOptions.Contains(option);
    public ICollection<LicenseOption> GetValidOptions() => _validOptions;

    public Task<string> SaveDocumentAsync<T>(T value) where T : IRepositoryEntry
    {
        SavedDocuments.Enqueue(value!);
        return Task.FromResult(string.Empty);
    }

    public void SendHubMessage(string type, object message) => Messages.Enqueue((type, message));

    /// <summary>
    /// As the server does for a method without stored results: new results are created and set.
    /// </summary>
    public Task LoadResultsAsync(IResultProvider resultprovider)
    {
        resultprovider.SetResults(resultprovider.CreateNewResults());
        return Task.CompletedTask;
    }

    public Task<string> UpdateAndSaveDocumentAsync(DocumentBase document)
    {
        SavedDocuments.Enqueue(document);
        return Task.FromResult(document.Id ?? string.Empty);
    }

    /// <summary>
    /// Results are processed on the method's queue, so the test waits for the message it sends.
    /// </summary>
    public async Task<T> WaitForMessageAsync<T>(string type, int count = 1)
    {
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

internal static class MethodHarness
{
    private sealed class Services(IMeasurementControl control) : IServiceProvider
    {
        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(IMeasurementControl))
            {
                return control;
            }

            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(ILogger<>))
            {
                return Activator.CreateInstance(typeof(NullLogger<>).MakeGenericType(serviceType.GetGenericArguments()));
            }

            return null;
        }
    }

    public static TransformerTap[] Taps(int count) =>
        Enumerable.Range(1, count).Select(i => new TransformerTap { Label = i.ToString(), RatedVoltage = 1000.0 * i }).ToArray();

    public static TransformerWinding Winding(WindingType type, int tapCount = 1, double temperatureCoefficient = 234.5) => new()
    {
        Enabled = true,
        WindingType = type,
        TemperatureCoefficient = temperatureCoefficient,
        Taps = Taps(tapCount)
    };

    /// <summary>
    /// The method model is created by the kind's factory and stored in the inspection's test plan,
    /// as a test plan does.
    /// </summary>
    public static MeasurementInfo CreateMeasurementInfo(IMeasurementMethodFactory factory, TransformerMethodInfo methodInfo, ICollection<LicenseOption> validOptions)
    {
        methodInfo.Initialize();
        var model = factory.CreateNewMethod(methodInfo, validOptions);
        Assert.NotNull(model);
        var inspection = new InspectionModel
        {
            Id = "inspection:test",
            TestPlans = [new TestPlan { HSideWindingIndex = methodInfo.HSideWindingIndex, XSideWindingIndex = methodInfo.XSideWindingIndex, Measurements = [model] }]
        };
        return new MeasurementInfo(methodInfo, inspection, 0, 0);
    }

    public static async Task<TestObjectMethodBase> CreateMethodAsync(IMeasurementMethodFactory factory, MeasurementInfo info, RecordingControl control)
    {
        var method = (TestObjectMethodBase)ActivatorUtilities.CreateInstance(new Services(control), factory.MeasurementMethodType);
        method.Initialize(info, new TestObjectState("testobject:test", info.TestObject.WindingCount()), DeviceControlDev.GetInstance());
        await method.LoadResultsAsync();
        return method;
    }

    /// <summary>
    /// A stored WR reading as the driver raises it: both channels' resistance and current, the
    /// probes and the winding temperature it calculated.
    /// </summary>
    public static GotResultWR WrResult(string phase, mAtosMeasMode measMode, double r1, double r2, double temperature, bool last = true, int relTime_ms = 0)
    {
        var result = new GotResultWR
        {
            Phase = phase,
            MeasParameter = new WRMeasureParameter { MeasMode = measMode },
            MeasFlgs = new mAtosMeasurementFlgs { bShow = true, bStore = true, bLast = last },
            Tempcalc = temperature,
            TempsMeasured = [temperature, temperature, double.NaN, double.NaN, double.NaN, double.NaN]
        };
        result.CHR_1.R = r1;
        result.CHR_1.I = 1.0;
        result.CHR_2.R = r2;
        result.CHR_2.I = 1.0;
        result.SetTime(0, relTime_ms);
        return result;
    }

    public static TableData GetTable(IResultProvider provider, string viewName, int index = 0)
    {
        var view = provider.GetResults().Views.Where(x => x.Name == viewName).ElementAt(index);
        view.Generate!(CancellationToken.None);
        return view.TableData!;
    }
}

/// <summary>
/// Keeps what a thermal print writes, line by line.
/// </summary>
internal sealed class RecordingPrinter : IPrinter
{
    private readonly StringBuilder _line = new();

    public List<string> Lines { get; } = [];
    public int CharsPerLine { get; private set; } = 32;

    public void Reset() => _line.Clear();
    public void Write(string text) => _line.Append(text);
    public void NL()
    {
        Lines.Add(_line.ToString());
        _line.Clear();
    }

    public void SetFont(PrinterFont font) => CharsPerLine = font == PrinterFont.Chars42 ? 42 : 32;
    public void SetAlign(TextHorAlign align) { }
    public void WriteBitmap(Bitmap bitmap) { }
    public void WriteBitmap(Bitmap bitmap, BitmapScale scale, BitmapRotation rotation) { }
    public void FF() => NL();
}
