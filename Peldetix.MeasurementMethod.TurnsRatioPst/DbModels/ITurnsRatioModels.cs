using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

/// <summary>
/// The settings the shared turns-ratio result provider reads from the method of either turns-ratio kind.
/// </summary>
internal interface ITurnsRatioMethodModel
{
    TrpsMethodSettings Settings { get; set; }

    TrpsMethodViewSettings ViewSettings { get; set; }
}

/// <summary>
/// The results document the shared turns-ratio result provider fills, for either turns-ratio kind.
/// </summary>
internal interface ITurnsRatioResultsModel
{
    int HSideTapCount { get; set; }

    int XSideTapCount { get; set; }

    Dictionary<string, TurnsRatioPhaseConfiguration> PhaseConfigurations { get; }

    Dictionary<string, TrpsResult> Results { get; }
}
