namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class TestObjectFilterDto : RequestFilterBaseDto
    {
        /// <summary>
        /// Test object kinds to show; none shows all.
        /// </summary>
        public List<string>? Kinds { get; set; }
    }
}
