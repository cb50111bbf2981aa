namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class GoTapDto
    {
        public string TestObjectId { get; set; } = string.Empty;
        public int WindingCount { get; set; }
        public int WindingIndex { get; set; }
        public int CurrentTapIndex { get; set; }
        public int TapCount { get; set; }
        /// <summary>
        /// Seconds the tap changer pulse lasts.
        /// </summary>
        public int PulseDuration { get; set; }
        /// <summary>
        /// Seconds the tap changer needs to reach the next position.
        /// </summary>
        public int TapChangeDuration { get; set; }
    }
}
