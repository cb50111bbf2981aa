/*
 * The base filter for RequestDto, carrying free-text search and sort strings.
 */
namespace Peldetix.WebUI.Server.WebAPI
{
    public class RequestFilterBaseDto
    {
        public string Search { get; set; }
        public string Sort { get; set; }
    }
}
