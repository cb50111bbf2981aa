/*
 * Test plumbing: joins a kind's factory, method and result provider the way the server does (method
 * type from the factory, built with its constructor services, Initialize with the measurement info,
 * results created and set through the controller). The controller records hub messages and saved
 * documents and reports no licence options, as the instrument stand-in's blank EEPROM gives none:
 * the tests hand results to the method the way the device adapter does once a run is under way.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Device;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.PowerTransformer.DbModels;

namespace Peldetix.MeasurementMethod.Kinds.Tests;

/// <summary>
/// Implements the server's measurement control in memory: hub messages and saved documents go into
/// thread-safe queues that the test reads afterwards. It never reports a running measurement, never
/// reports an active licence option and offers no valid options.
/// </summary>
internal sealed class RecordingControl : IMeasurementControl
{
    /// <summary>
    /// Holds each sent message with its type, in send order. Nothing clears it, so a count passed
    /// to WaitForMessageAsync counts from the start of the test.
    /// </summary>
    public ConcurrentQueue<(string Type, object Message)> Messages { get; } = new();
    public ConcurrentQueue<object> SavedDocuments { get; } = new();

    /// <summary>
    /// A fixed run control that is always visible.
    /// </summary>
    public RunControlDto RunControl { get; } = new() { RunVisible = true };
    public bool IsMeasurementRunning => false;

    public Task UpdateRecentMeasurementAsync(RecentMeasurement recentMeasurement) => Task.CompletedTask;
    public bool IsOptionActive(LicenseOption option) => false;
    public ICollection<LicenseOption> GetValidOptions() => [];

    /// <summary>
    /// Records every saved value and returns an empty string as the document id.
    /// </summary>
    public Task<string> SaveDocumentAsync<T>(T value) where T : IRepositoryEntry
    {
        SavedDocuments.Enqueue(value!);
        return Task.FromResult(string.Empty);
    }

    public void SendHubMessage(string type, object message) => Messages.Enqueue((type, message));

    /// <summary>
    /// Never reads stored results: each load has the provider create a new results document and set
    /// it. A method therefore always starts from whatever CreateNewResults produces.
    /// </summary>
    public Task LoadResultsAsync(IResultProvider resultprovider)
    {
        resultprovider.SetResults(resultprovider.CreateNewResults());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the document's own id, or an empty string when that id is null.
    /// </summary>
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
        // Polls up to 500 times with a 10 ms delay between passes, so the wait lasts at least
        // about five seconds before timing out. The count is 1-based: count 6 returns the sixth
        // message of that type (list index 5). The cast throws if that message is not a T.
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
/// Collects every value from UpdateValue and UpdateValues in call order and ignores the index.
/// Label updates are dropped, and IsActive only follows Activate and Deactivate.
/// </summary>
internal sealed class RecordingMeterService : IMeterService
{
    public List<double> Values { get; } = new();
    public bool IsActive { get; private set; }
    public void Activate(params MeterParameter[] meterParameters) => IsActive = true;
    public void Activate(IEnumerable<MeterParameter> meterParameters) => IsActive = true;
    public void Deactivate() => IsActive = false;
    public void UpdateLabel(int index, string newLabel) { }
    public void UpdateLabel(int index, string newLabel, double newValue) { }
    public void UpdateValue(int index, double value) => Values.Add(value);
    public void UpdateValues(IEnumerable<double> values) => Values.AddRange(values);
    public void Dispose() { }
}

/// <summary>
/// Every read returns the default the caller passes and every write is dropped. A method therefore
/// runs on its built-in defaults.
/// </summary>
internal sealed class DefaultConfiguration : IConfigurationService
{
    public T GetConfigurationValueOrDefault<T>(string name, T defaultValue = default!) => defaultValue;
    public Task SetConfigurationAsync<T>(string name, T value, bool save = true) => Task.CompletedTask;
}

/// <summary>
/// The attachments document of one measurement, kept in memory: each write moves the revision on.
/// </summary>
internal sealed class MemoryAttachmentProvider : IAttachmentProvider
{
    /// <summary>
    /// Keyed by attachment name alone. The attachments id and revision arguments are ignored, so
    /// every attachments document shares this one store.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _attachments = new();
    /// <summary>
    /// Starts at 0. NextRevision increments it atomically before formatting, so the first write
    /// returns "1-test", while GetAttachmentsRevisionAsync reports the current value without
    /// advancing it.
    /// </summary>
    private int _revision;

    private string NextRevision() => $"{Interlocked.Increment(ref _revision)}-test";

    public Task<string> GetAttachmentsRevisionAsync(string attachmentsId) => Task.FromResult($"{_revision}-test");
    /// <summary>
    /// Never returns a stored document. Saving a whole attachments document stores nothing but
    /// still advances the revision.
    /// </summary>
    public Task<AttachmentsDocument?> GetAttachmentsWithDataAsync(string attachmentsId) => Task.FromResult<AttachmentsDocument?>(null);
    public Task<string> SaveAttachmentsAsync(AttachmentsDocument attachments) => Task.FromResult(NextRevision());
    /// <summary>
    /// A missing name yields default(T). A value stored under another type makes the cast throw.
    /// </summary>
    public Task<T?> GetAttachmentAsync<T>(string attachmentsId, string attachmentName) =>
        Task.FromResult(_attachments.TryGetValue(attachmentName, out var value) ? (T?)value : default);

    public Task<string> SaveAttachmentAsync<T>(string attachmentsId, string attachmentName, string attachmentsRevision, T? value)
    {
        _attachments[attachmentName] = value;
        return Task.FromResult(NextRevision());
    }

    public Task<string> DeleteAttachmentAsync(string attachmentsId, string attachmentName, string attachmentsRevision)
    {
        _attachments.TryRemove(attachmentName, out _);
        return Task.FromResult(NextRevision());
    }

    public Task<string> ClearAllAttachmentAsync(string attachmentsId, string attachmentsRevision)
    {
        _attachments.Clear();
        return Task.FromResult(NextRevision());
    }
}

internal static class KindHarness
{
    /// <summary>
    /// Labels are 1-based strings in argument order. For example, Taps(110000, 115500) gives taps
    /// "1" at 110000 and "2" at 115500.
    /// </summary>
    public static TransformerTap[] Taps(params double[] ratedVoltages) =>
        ratedVoltages.Select((voltage, i) => new TransformerTap { Label = (i + 1).ToString(), RatedVoltage = voltage }).ToArray();

    /// <summary>
    /// The winding order, H side first, matches the winding indexes 0 and 1 set in
    /// CreateMeasurementInfo. The id matches the one CreateMethodAsync passes to TestObjectState.
    /// </summary>
    public static PowerTransformerModel Transformer(TransformerWinding hSide, TransformerWinding xSide) => new()
    {
        Id = "testobject:test",
        PhaseCount = 3,
        ReferenceTemperature = 75.0,
        Windings = [hSide, xSide]
    };

    /// <summary>
    /// With no voltages given, the winding gets a single tap rated 1000.0.
    /// </summary>
    public static TransformerWinding Winding(WindingType type, params double[] tapVoltages) => new()
    {
        Enabled = true,
        WindingType = type,
        TemperatureCoefficient = 234.5,
        Taps = Taps(tapVoltages.Length == 0 ? [1000.0] : tapVoltages)
    };

    /// <summary>
    /// The stored method model, as an inspection loaded from the repository holds it: the type the
    /// factory registers for the stored method.
    /// </summary>
    public static MeasurementInfo CreateMeasurementInfo(IMeasurementMethodFactory factory, PowerTransformerModel transformer)
    {
        // nonPublic allows a non-public parameterless constructor. The model is new, so it holds
        // its default settings, and it is the only measurement in a plan pairing winding 0 (H
        // side) with winding 1 (X side).
        var model = (MeasurementMethodBase)Activator.CreateInstance(factory.DbMethodModelTypeConverter.ConcreteType, nonPublic: true)!;
        var testPlan = new TestPlan { HSideWindingIndex = 0, XSideWindingIndex = 1, Measurements = [model] };
        var methodInfo = PowerTransformerFactory.Instance.CreateTestObjectInfo(transformer, testPlan);
        var inspection = new InspectionModel { Id = "inspection:test", TestPlans = [testPlan] };
        return new MeasurementInfo(methodInfo, inspection, 0, 0);
    }

    /// <summary>
    /// Builds the method from the factory's method type with the services its constructor asks for.
    /// </summary>
    public static async Task<TestObjectMethodBase> CreateMethodAsync(IMeasurementMethodFactory factory, MeasurementInfo info, RecordingControl control, IMeterService? meterService = null, IAttachmentProvider? attachmentProvider = null)
    {
        // Single() throws unless the method type has exactly one public constructor. Each
        // parameter is then matched by type: ILogger<T> gets a NullLogger<T> with the same T, and
        // any other unlisted dependency throws with its type named.
        var constructor = factory.MeasurementMethodType.GetConstructors().Single();
        var arguments = constructor.GetParameters().Select(parameter => parameter.ParameterType switch
        {
            { } t when t == typeof(IMeasurementControl) => control,
            { } t when t == typeof(IMeterService) => meterService ?? new RecordingMeterService(),
            { } t when t == typeof(IConfigurationService) => new DefaultConfiguration(),
            { } t when t == typeof(IAttachmentProvider) => attachmentProvider ?? new MemoryAttachmentProvider(),
            { IsGenericType: true } t when t.GetGenericTypeDefinition() == typeof(ILogger<>) =>
                Activator.CreateInstance(typeof(NullLogger<>).MakeGenericType(t.GetGenericArguments())),
            var t => throw new InvalidOperationException($"No service {t}.")
        }).ToArray();

        // Initialize receives the info, a state sized to the test object's winding count and the
        // device control instance before results are loaded.
        var method = (TestObjectMethodBase)constructor.Invoke(arguments);
        method.Initialize(info, new TestObjectState("testobject:test", info.TestObject.WindingCount()), DeviceControlDev.GetInstance());
        await method.LoadResultsAsync();
        return method;
    }

    public static TableData GetTable(IResultProvider provider, string viewName, int index = 0)
    {
        // Takes the index-th view with that name; ElementAt throws when there are fewer. Generate
        // is optional and, when present, runs without cancellation before TableData is read.
        var view = provider.GetResults().Views.Where(x => x.Name == viewName).ElementAt(index);
        view.Generate?.Invoke(CancellationToken.None);
        return view.TableData!;
    }
}
