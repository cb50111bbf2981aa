/*
 * Carries a list of document ids in a request body; the list defaults to empty.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class DocumentIdsDto
    {
        public List<string> Ids { get; set; } = new();
    }
}
