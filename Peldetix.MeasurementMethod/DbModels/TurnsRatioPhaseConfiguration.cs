/*
 * Turns-ratio phase configuration with nothing of its own. Each constructor forwards to the
 * matching base one, so the parameterless form gives phase "A" and empty terminals.
 */
namespace Peldetix.MeasurementMethod.DbModels;

public class TurnsRatioPhaseConfiguration : PhaseConfiguration
{
    public TurnsRatioPhaseConfiguration()
    {
    }

    public TurnsRatioPhaseConfiguration(string phase) : base(phase)
    {
    }

    public TurnsRatioPhaseConfiguration(string phase, int hSideWindingIndex, string hSideTerminalConfig,
                                        int xSideWindingIndex, string xSideTerminalConfig)
        : base(phase, hSideWindingIndex, hSideTerminalConfig, xSideWindingIndex, xSideTerminalConfig)
    {
    }
}
