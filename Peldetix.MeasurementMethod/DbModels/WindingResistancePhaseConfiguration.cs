/*
 * Winding-resistance phase configuration with no members of its own. Each constructor forwards to
 * the matching PhaseConfiguration constructor, so the defaults are phase "A", index 0 and empty
 * terminal strings.
 */
namespace Peldetix.MeasurementMethod.DbModels;

public class WindingResistancePhaseConfiguration : PhaseConfiguration
{
    public WindingResistancePhaseConfiguration()
    {
    }

    public WindingResistancePhaseConfiguration(string phase) : base(phase)
    {
    }

    public WindingResistancePhaseConfiguration(string phase, int hSideWindingIndex, string hSideTerminalConfig,
                                               int xSideWindingIndex, string xSideTerminalConfig)
        : base(phase, hSideWindingIndex, hSideTerminalConfig, xSideWindingIndex, xSideTerminalConfig)
    {
    }
}
