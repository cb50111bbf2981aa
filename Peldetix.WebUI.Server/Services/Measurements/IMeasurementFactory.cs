/*
 * Declares how measurement objects are built. A MeasurementInfo comes from a selection or from a
 * test object, an inspection and two indices. From it the factory creates a method bound to a
 * device and a test object state. Result providers are either fresh or loaded from storage, and
 * changed documents are saved.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.WebUI.Server.Services.Measurements;

public interface IMeasurementFactory
{
    Task<MeasurementInfo> CreateMeasurementInfoAsync(SelectedMeasurement selectedMeasurement);
    MeasurementInfo CreateMeasurementInfo(TestObjectModel testObject, InspectionModel inspection, int testPlanIndex, int measurementMethodIndex);
    IMeasurementMethod CreateMeasurementMethod(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device);
    IResultProvider GetResultProvider(MeasurementInfo measurementInfo, ILogger logger);
    Task<IResultProvider> LoadResultsAsync(SelectedMeasurement selectedMeasurement, ILogger logger);
    Task<IResultProvider> LoadResultsAsync(MeasurementInfo measurementInfo, ILogger logger);
    /// <summary>
    /// This overload fills a provider the caller already holds instead of returning a new one.
    /// </summary>
    Task LoadResultsAsync(IResultProvider resultProvider);
    Task<string> UpdateAndSaveDocumentAsync(DocumentBase document);
}
