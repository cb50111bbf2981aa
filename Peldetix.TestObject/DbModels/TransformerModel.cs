/*
 * Holds the data shared by transformer test objects: windings, naming scheme, reference
 * temperature, phase count and rated power. The copy constructor builds new windings and a new
 * naming scheme, so a copy's windings and taps can be edited without changing the source. The
 * configuration name joins the labels of enabled windings with colons.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;

namespace Peldetix.TestObject.DbModels;

public abstract class TransformerModel : TestObjectModel
{
    [Required]
    public TransformerWinding[] Windings { get; set; } = Array.Empty<TransformerWinding>();
    [Required]
    public NamingScheme NamingScheme { get; set; } = new();
    [Required]
    public double ReferenceTemperature { get; set; } = 25.0;

    protected TransformerModel()
    {

    }

    protected TransformerModel(TransformerModel other) : base(other)
    {
        PhaseCount = other.PhaseCount;
        Windings = other.Windings.Select(x => new TransformerWinding(x)).ToArray();
        NamingScheme = new(other.NamingScheme);
        ReferenceTemperature = other.ReferenceTemperature;
        MaxRatedPower = other.MaxRatedPower;
        UseAlternativePhaseConnection = other.UseAlternativePhaseConnection;
    }

    [Required]
    public int PhaseCount { get; set; }
    public double? MaxRatedPower { get; set; }
    public bool UseAlternativePhaseConnection { get; set; }

    public override int WindingCount()
    {
        return Windings.Count(x => x.Enabled);
    }

    public override string GetNewConfigurationName()
    {
        // The index i is counted after the Where filter, so only the first enabled winding gets
        // true; e.g. winding 0 disabled and windings 1 and 2 enabled gives true for winding 1.
        var components = Windings
            .Where(winding => winding.Enabled)
            .Select((winding, i) => winding.GetWindingAndPhaseDisplacement(i == 0));
        return string.Join(':', components);
    }
}
