/*
 * A running measurement method as the host drives it: start, stop and stepping, settings and view
 * updates, tap changes, device results and messages, result loading and printing.
 * TestObjectMethodBase implements it.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Contracts;

/// <summary>
/// Extends IDisposable, so whoever creates an implementation should dispose it once finished with
/// it.
/// </summary>
public interface IMeasurementMethod : IDisposable
{
    MeasurementInfo MeasurementInfo { get; }

    /// <summary>
    /// The only settable property here, so the host can change the running flag as well as read it.
    /// </summary>
    bool IsMeasurementRunning { get; set; }

    bool IsMethodEnabled { get; }

    IResultProvider ResultProvider { get; }

    Task<bool> StartAsync(StartMeasurementParameters startParameters);

    void Stop();

    bool GoContinuous();

    bool GoNext();

    /// <summary>
    /// Settings updates are asynchronous, while the view updates below are synchronous.
    /// </summary>
    Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate);

    bool UpdateView(MeasurementViewUpdate viewUpdate);

    void UpdateViewParameters(ParametersDictionary parameters);

    /// <summary>
    /// Takes one nullable tap index per side, unlike ChangeTapPosition, which names a single
    /// winding by index.
    /// </summary>
    void ChangeTapPositions(int? hSideTapIndex, int? xSideTapIndex);

    void ChangeTapPosition(int windingIndex, int tapIndex);

    void TapIsAutomaticChanging(int actualTapIndex, int nextTapIndex, int remainingSeconds);

    /// <summary>
    /// Callers that omit needConfirmation pass true.
    /// </summary>
    void TapQueryForManualChange(int actualTapIndex, int nextTapIndex, bool needConfirmation = true);

    void TapHasChanged(int actualTapIndex);

    void OnUpdatedRunControl();

    void ProcessResult(GotResult result);

    bool PreProcessDeviceMessage(DCMessage.Data msg);

    Task LoadResultsAsync();

    Task OnLeaveMethodAsync();

    bool IsSameMethod(SelectedMeasurement selectedMeasurement);

    void PrintActualView(IPrinter printer);
}
