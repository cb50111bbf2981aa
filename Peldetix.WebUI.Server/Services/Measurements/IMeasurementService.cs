/*
 * Declares the life cycle of the active measurement method. It is entered for a selection, then
 * started, stepped with GoNext or GoContinuous, adjusted through settings, view and tap changes,
 * stopped with a reason, and left. Result views, CSV export, result providers and adding a method
 * all work from a SelectedMeasurement or a DTO, not from the active method.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services.Measurements;

public interface IMeasurementService
{
    bool IsMeasurementRunning { get; }
    IMeasurementMethod? ActiveMethod { get; }

    Task EnterMeasurementMethodAsync(SelectedMeasurement selectedMeasurement);
    Task LeaveMeasurementMethodAsync();
    Task<bool> StartMeasurementAsync(StartMeasurementParameters parameters);
    bool GoContinuous();
    bool GoNext();
    void StopRunningMeasurement(string reason);
    Task<bool> UpdateMeasurementSettingsAsync(MeasurementSettingsUpdate settingsUpdate);
    bool UpdateMeasurementView(MeasurementViewUpdate viewUpdate);
    void UpdateMeasurementViewParameters(ParametersDictionary parameters);
    void ChangeTapPositions(int? hSideTapIndex, int? xSideTapIndex);
    void ConfirmMainTapChanged();
    /// <summary>
    /// Takes a CancellationToken, so a caller can abandon a long request for result views.
    /// </summary>
    Task GetResultViewsAsync(SelectedMeasurement selectedMeasurement, CancellationToken cancellationToken);
    /// <summary>
    /// Writes the CSV into a stream the caller supplies.
    /// </summary>
    Task GenerateCsvAsync(Stream stream, SelectedMeasurement selectedMeasurement);
    Task<IResultProvider> GetResultProviderAsync(SelectedMeasurement selectedMeasurement);
    Task<InspectionModel> AddMeasurementMethodAsync(AddMeasurementMethodDto newMethod);
    void PrintActualView();
}
