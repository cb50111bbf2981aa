/*
 * Empty request body for calls that take no parameters.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class NoParamsDto
    {
    }
}
