/*
 * The recorded curves of one measured transition, saved as an attachment under the result's key.
 * Attachments from version 2 on carry their own phase.
 */
namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class DrmAttachment
{
    public const int ActualVersion = 2;

    public int Version { get; set; } = ActualVersion;

    public int WindingIndex { get; set; }

    public string Phase { get; set; } = string.Empty;

    public int FromTapIndex { get; set; }

    public int ToTapIndex { get; set; }

    public DrmData? Drm { get; set; }

    public DrmData? DrmSlow { get; set; }

    public DrmData? Motor { get; set; }

    public DrmData? Resistance { get; set; }
}
