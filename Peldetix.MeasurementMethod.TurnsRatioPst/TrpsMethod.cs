/*
 * The TRPS measurement method: the shared turns-ratio method (TurnsRatioMethod) with the TRPS names,
 * its licence, the tap changer run as de-energised without automatic step order, and the angle
 * sign that the TrpsInvertResultSign configuration value can flip.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.Service.Device;

namespace Peldetix.MeasurementMethod.TurnsRatioPst;

internal class TrpsMethod : TurnsRatioMethod<TrpsMethodModel, TrpsResultsModel>
    {
    private readonly IConfigurationService _configurationService;

    public TrpsMethod(ILogger<TrpsMethod> logger, IMeasurementControl controller, IMeterService meterService, IConfigurationService configurationService)
        : base(logger, controller, meterService, new TrpsResultProvider(logger))
        {
        _configurationService = configurationService;
        }

    protected override MeasurementKind OwnMeasurementKind => TrpsHelpers.TurnsRatioPstKind;

    protected override string NamePrefix => "Trps";

    protected override string Shortname => TrpsHelpers.Shortname;

    /// <summary>
    /// The angle sign can be flipped with the TrpsInvertResultSign configuration value, which is
    /// read for each result and defaults to false.
    /// </summary>
    protected override int AngleSign => _configurationService.GetConfigurationValueOrDefault<bool>("TrpsInvertResultSign", false) ? -1 : 1;

    protected override bool CheckLicense()
        {
        return TrpsHelpers.CheckLicense(Controller.GetValidOptions());
        }

    protected override void ConfigureTapController(DeviceControlDev.TapControllerParameter tapControllerParameter)
        {
        tapControllerParameter.ChangerType = DeviceControlDev.TapChangerType.DeTC;
        tapControllerParameter.AutoStepOrder = false;
        }
    }
