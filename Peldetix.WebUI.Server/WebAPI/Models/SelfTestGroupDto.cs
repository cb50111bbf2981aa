/*
 * A named group of self tests as they are listed to the client.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public record SelfTestGroupDto(string Name, List<SelfTestDto> Tests);
}
