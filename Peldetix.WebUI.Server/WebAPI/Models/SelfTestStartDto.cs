/*
 * Names the self tests to run; the list starts empty.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class SelfTestStartDto
    {
        public IList<string> SelfTestsToRun { get; set; } = new List<string>();
    }
}
