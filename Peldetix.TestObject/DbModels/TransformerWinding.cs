/*
 * Describes one transformer winding: on or off, connection type, phase displacement and extra
 * shift angle, temperature coefficient, taps and an optional tap changer. The copy constructor
 * builds new tap objects. Derived flags and angles carry JsonIgnore, so only the stored fields go
 * to JSON. Two switch tables turn a connection type into a short code, with "?" for any unmapped
 * value.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Peldetix.TestObject.DbModels;

public class TransformerWinding
{
    public TransformerWinding()
    { }

    public TransformerWinding(TransformerWinding other)
    {
        Enabled = other.Enabled;
        PhaseDisplacement = other.PhaseDisplacement;
        PhaseShiftAngle = other.PhaseShiftAngle;
        TemperatureCoefficient = other.TemperatureCoefficient;
        WindingType = other.WindingType;
        Taps = other.Taps.Select(x => new TransformerTap(x)).ToArray();
        // The tap changer is copied only when there are two or more taps; with zero or one tap the
        // copy's TapChanger stays null.
        if (Taps.Length > 1)
        {
            TapChanger = new(other.TapChanger);
        }
    }

    [Required]
    public bool Enabled { get; set; }
    [Required]
    public WindingType WindingType { get; set; }
    [Required]
    public int PhaseDisplacement { get; set; }
    public double PhaseShiftAngle { get; set; }
    [Required]
    public double TemperatureCoefficient { get; set; } = 234.5;

    [Required]
    public TransformerTap[] Taps { get; set; } = Array.Empty<TransformerTap>();
    public TapChanger? TapChanger { get; set; }

    [JsonIgnore]
    public bool HasNeutral => WindingType is WindingType.StarNull or WindingType.ZigZagNull or WindingType.ThreePhasesNull;
    /// <summary>
    /// Exact comparison, so any nonzero value, NaN included, counts as phase shifting.
    /// </summary>
    [JsonIgnore]
    public bool HasPhaseShifting => PhaseShiftAngle is not 0;
    /// <summary>
    /// Each displacement step adds 30 degrees: displacement 11 with shift 0 gives 330, and
    /// displacement 1 with shift 5 gives 35.
    /// </summary>
    [JsonIgnore]
    public double NormalizedPhaseShiftAngle => PhaseShiftAngle + PhaseDisplacement * 30;
    /// <summary>
    /// This has no JsonIgnore, so it is written to JSON, but having no setter it is not read back.
    /// </summary>
    public string Winding => GetWinding(this.WindingType);

    /// <summary>
    /// Throws ArgumentOutOfRangeException rather than IndexOutOfRangeException, so any call on a
    /// winding with no taps throws.
    /// </summary>
    public TransformerTap GetTap(int index)
    {
        if (index < 0 || index >= Taps.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "Invalid tap index.");
        }
        return Taps[index];
    }

    internal static string GetWinding(WindingType type) => type switch
    {
        WindingType.Single => "S",
        WindingType.Delta => "D",
        WindingType.Star => "Y",
        WindingType.StarNull => "YN",
        WindingType.ZigZag => "Z",
        WindingType.ZigZagNull => "ZN",
        WindingType.StarAuto => "ya",
        WindingType.SingleAuto => "sa",
        WindingType.ThreePhasesNull => "3P",
        _ => "?"
    };

    /// <summary>
    /// Matches GetWinding except for the two autotransformer types, which both map to "a" here
    /// instead of "ya" and "sa".
    /// </summary>
    internal static string GetWindingName(WindingType type) => type switch
    { 
        WindingType.Single => "S",
        WindingType.Delta => "D",
        WindingType.Star => "Y",
        WindingType.StarNull => "YN",
        WindingType.ZigZag => "Z",
        WindingType.ZigZagNull => "ZN",
        WindingType.StarAuto => "a",
        WindingType.SingleAuto => "a",
        WindingType.ThreePhasesNull => "3P",
        _ => "?"
    };
}
