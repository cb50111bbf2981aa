/*
 * Reports a running tap change on one winding: from and to tap, with the remaining pulse and
 * transition time.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class GoTapDataDto
    {
        public int WindingIndex { get; set; }
        public int FromTapIndex { get; set; }
        public int ToTapIndex { get; set; }
        public int RemainingPulseTime { get; set; }
        public int RemainingTransitionTime { get; set; }
    }
}
