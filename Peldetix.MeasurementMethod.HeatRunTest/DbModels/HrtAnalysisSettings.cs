/*
 * Settings of the cooling curve analysis: the reference temperature and resistances that turn a
 * measured resistance into a winding temperature, the oil temperature model with its
 * temperatures or probes, and the number of first intervals left out of the fit.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

public class HrtAnalysisSettings
{
    public HrtAnalysisSettings() { }

    public HrtAnalysisSettings(HrtAnalysisSettings other)
    {
        ReferenceTemperature = other.ReferenceTemperature;
        HSideReferenceResistance = other.HSideReferenceResistance;
        XSideReferenceResistance = other.XSideReferenceResistance;
        OilTemperatureModel = other.OilTemperatureModel;
        OilStartTemperature = other.OilStartTemperature;
        OilEndTemperature = other.OilEndTemperature;
        OilEcmTemperature = other.OilEcmTemperature;
        TemperatureProbes = other.TemperatureProbes.ToList();
        SkippedDatapointCount = other.SkippedDatapointCount;
    }

    public double ReferenceTemperature { get; set; } = 25.0;
    public double? HSideReferenceResistance { get; set; }
    public double? XSideReferenceResistance { get; set; }
    public OilTemperatureModel OilTemperatureModel { get; set; } = OilTemperatureModel.None;
    public double? OilStartTemperature { get; set; }
    public double? OilEndTemperature { get; set; }
    public double? OilEcmTemperature { get; set; }
    /// <summary>
    /// Probe numbers 1 to 5 (T1 to T5).
    /// </summary>
    public List<int> TemperatureProbes { get; set; } = new();
    public int SkippedDatapointCount { get; set; }

    [JsonIgnore]
    public bool AreTemperaturesEnabled => TemperatureProbes.Count > 0;

    /// <summary>
    /// True when an analysis made with these settings is still valid for the other settings.
    /// </summary>
    public bool AreSame(HrtAnalysisSettings? other)
    {
        return other != null
               && NumberHelpers.AreValuesEquals(ReferenceTemperature, other.ReferenceTemperature)
               && NumberHelpers.AreValuesEquals(HSideReferenceResistance, other.HSideReferenceResistance)
               && NumberHelpers.AreValuesEquals(XSideReferenceResistance, other.XSideReferenceResistance)
               && OilTemperatureModel == other.OilTemperatureModel
               && NumberHelpers.AreValuesEquals(OilStartTemperature, other.OilStartTemperature)
               && NumberHelpers.AreValuesEquals(OilEndTemperature, other.OilEndTemperature)
               && NumberHelpers.AreValuesEquals(OilEcmTemperature, other.OilEcmTemperature)
               && TemperatureProbes.OrderBy(x => x).SequenceEqual(other.TemperatureProbes.OrderBy(x => x))
               && SkippedDatapointCount == other.SkippedDatapointCount;
    }
}
