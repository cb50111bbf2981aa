using Peldetix.TestObject.DbModels;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class DetectTestObjectDto
    {
        /// <summary>
        /// An auto transformer is searched among auto transformer windings.
        /// </summary>
        public TestObjectKind Kind { get; set; }
    }
}
