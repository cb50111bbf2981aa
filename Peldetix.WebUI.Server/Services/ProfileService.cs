/*
 * Lists the fixed set of available profiles and stores the current one through the settings
 * service. Reading the current profile never throws: an exception or an unknown stored id both
 * give the default profile. SetProfileAsync rejects blank or unknown ids before saving, so only
 * listed ids are written.
 */
using Peldetix.Measurement.Dtos;
using Peldetix.WebUI.Server.WebAPI;

namespace Peldetix.WebUI.Server.Services;

public class ProfileService : IProfileService
{
  private readonly ILogger<ProfileService> _logger;
  private readonly ISettingsService _settingsService;
  private readonly List<ProfileDto> _profiles = ProfileDto.AvailableProfiles;

  public ProfileService(ILogger<ProfileService> logger, ISettingsService settingsService)
  {
    _logger = logger;
    _settingsService = settingsService;
  }

  public ListResultDto<ProfileDto> GetProfiles()
  {
    return new ListResultDto<ProfileDto>(_profiles, _profiles.Count);
  }

  public async Task<ProfileDto> GetCurrentProfileAsync()
  {
    try
    {
      var profileId = await _settingsService.GetCurrentProfileIdAsync();
      return GetProfileOrDefault(profileId);

    }
    catch (Exception e)
    {
      _logger.LogWarning(e, "Unable to get current profile.");
      return ProfileDto.DefaultProfile;
    }
  }

  public async Task SetProfileAsync(string profileId)
  {
    if (string.IsNullOrWhiteSpace(profileId))
    {
      throw new ArgumentException("Invalid profile ID.", nameof(profileId));
    }

    // Ids are compared with case-sensitive string equality, so a differently cased id is refused.
    if (!_profiles.Exists(x => x.Id == profileId))
    {
      throw new ArgumentException("Unknown profile ID.", nameof(profileId));
    }

    await _settingsService.SaveCurrentProfileIdAsync(profileId).ConfigureAwait(false);
  }

  private ProfileDto GetProfileOrDefault(string profileId)
  {
    var profile = _profiles.FirstOrDefault(x => x.Id == profileId);
    if (profile == null)
    {
      _logger.LogWarning("Invalid Profile ID: '" + profileId + "'");
      profile = ProfileDto.DefaultProfile;
    }

    return profile;
  }
}
