/*
 * The TR measurement method: the turns-ratio method of the phase-shifting kind (TurnsRatioMethod)
 * with the TR names and licence; the tap changer runs as the test object's own, and the angle is
 * shown as measured.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.TurnsRatio.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst;

namespace Peldetix.MeasurementMethod.TurnsRatio;

internal class TrMethod : TurnsRatioMethod<TrMethodModel, TrResultsModel>
    {
    public TrMethod(ILogger<TrMethod> logger, IMeasurementControl controller, IMeterService meterService)
        : base(logger, controller, meterService, new TrResultProvider(logger))
        {
        }

    protected override MeasurementKind OwnMeasurementKind => TrHelpers.TrRatioKind;

    protected override string NamePrefix => "Tr";

    protected override string Shortname => TrHelpers.Shortname;

    protected override bool CheckLicense()
        {
        return TrHelpers.CheckLicense(Controller.GetValidOptions());
        }
    }
