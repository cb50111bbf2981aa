/*
 * Declares listing profiles, reading the current one and switching to another by id.
 */
using Peldetix.Measurement.Dtos;
using Peldetix.WebUI.Server.WebAPI;

namespace Peldetix.WebUI.Server.Services;

public interface IProfileService
{
    ListResultDto<ProfileDto> GetProfiles();
    Task<ProfileDto> GetCurrentProfileAsync();
    Task SetProfileAsync(string profileId);
}
