/*
 * Wraps the tap positions as an int array.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class TapPositionsDto
    {
        /// <summary>
        /// Stores the caller's array itself and not a copy, so later changes to that array show
        /// here.
        /// </summary>
        public TapPositionsDto(int[] tapPositions)
        {
            TapPositions = tapPositions;
        }

        public int[] TapPositions { get; set; }
    }
}
