namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class RemoteStatusDto
    {
        /// <summary>
        /// Remote access may be switched on (application settings).
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Remote access is on.
        /// </summary>
        public bool IsActive { get; set; }
    }
}
