/*
 * A device profile: which winding indices the user may pick and what the device can do. The
 * profiles offered are those in AvailableProfiles; the id of a profile is its name.
 */
namespace Peldetix.Measurement.Dtos;

public class ProfileDto
{
    public static List<ProfileDto> AvailableProfiles { get; } = [];

    /// <summary>
    /// The first available profile, or an empty one while none is registered.
    /// </summary>
    public static ProfileDto DefaultProfile => AvailableProfiles.FirstOrDefault() ?? new ProfileDto();

    public string Id => Name;

    public string Name { get; set; } = string.Empty;

    public int MinWindingIndex { get; set; }

    public int MaxWindingIndex { get; set; }

    public List<CapabilityDto> Capabilities { get; set; } = [];
}
