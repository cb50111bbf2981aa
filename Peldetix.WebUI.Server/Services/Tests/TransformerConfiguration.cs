using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services.Tests;

/// <summary>
/// A transformer as the client describes it: winding types, vector group and phase connection.
/// </summary>
public class TransformerConfiguration
{
    /// <summary>
    /// H-side winding type, e.g. "YN".
    /// </summary>
    public string PrimaryType { get; set; } = string.Empty;

    /// <summary>
    /// X-side winding type, e.g. "d".
    /// </summary>
    public string SecondaryType { get; set; } = string.Empty;

    /// <summary>
    /// Vector group (clock number 0 to 11); a negative number is unknown.
    /// </summary>
    public int VectorGroup { get; set; }

    public bool UseAlternativePhaseConnection { get; set; }

    /// <summary>
    /// The winding combination of the actual standard and the vector group.
    /// </summary>
    public (TrafoCombinations trafoCombination, VectorGroups vectorGroup) GetTrafoConfiguration()
    {
        var trafoCombination = StandardManager.Actual.GetTrafoCombination(PrimaryType, SecondaryType);
        return (trafoCombination, VectorGroups.Get(VectorGroup));
    }

    /// <summary>
    /// What the transformer tables tell about this configuration.
    /// </summary>
    public TransformerInfoDto GetInformation()
    {
        var (trafoCombination, vectorGroup) = GetTrafoConfiguration();
        return new TransformerInfoDto
        {
            Name = new TrafoCombinationsKZ(trafoCombination, vectorGroup, UseAlternativePhaseConnection).ToString(),
            Limbs = trafoCombination.Limbs,
            Phases = new string(trafoCombination.Phases),
            VectorGroups = trafoCombination.RelaisCombiTR.Select(x => x.Kennz.i).Distinct().OrderBy(x => x).ToArray(),
            IsVectorGroupValid = trafoCombination.RelaisCombiTR.Any(x => x.Kennz == vectorGroup),
            TurnsRatioToVoltageRatio = trafoCombination.Korr_TR_2_VR(vectorGroup, 'A')
        };
    }
}
