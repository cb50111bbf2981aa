/*
 * One selectable self test: its id, display name and whether it is enabled.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public record SelfTestDto(string Id, string Name, bool Enabled);
}
