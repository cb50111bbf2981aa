/*
 * Defines the measurement choices, the per-phase terminal assignment that results from one and the
 * winding parts a measurement can cover.
 */
namespace Peldetix.TestObject.AutoTransformer.DbModels;

public enum AutoMeasure
{
    None,
    RSerie,
    RCommon,
    RInline,
    RSerieAndRCommon,
    RCommonAndRInline,
    RH,
    RHX,
    RX,
}

[System.Diagnostics.DebuggerDisplay("{WindingPart}, Phase={Phase}, {EnergizedTerminals} / {MeasuredPart1Terminals}")]
public class AutoPhaseConfiguration
{
    /// <summary>
    /// The parameterless form gives phase "A" with all terminal strings empty.
    /// </summary>
    public AutoPhaseConfiguration() : this("A")
    {
        
    }

    public AutoPhaseConfiguration(string phase) : this(phase, string.Empty, string.Empty, string.Empty)
    {
    }

    public AutoPhaseConfiguration(string phase, string energizedTerminals, string measuredPart1Terminals, string measuredPart2Terminals)
    {
        Phase = phase;
        EnergizedTerminals = energizedTerminals;
        MeasuredPart1Terminals = measuredPart1Terminals;
        MeasuredPart2Terminals = measuredPart2Terminals;
    }

    /// <summary>
    /// Marked as required for data annotation validation; the terminal strings are not.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    public string Phase { get; set; }

    public string EnergizedTerminals { get; set; }
    public string MeasuredPart1Terminals { get; set; }
    public string MeasuredPart2Terminals { get; set; }
}

public enum AutoWindingPart
{
    None,
    RSerie,
    RCommon,
    RInline,
    RH,
    RHX,
    RX
}
