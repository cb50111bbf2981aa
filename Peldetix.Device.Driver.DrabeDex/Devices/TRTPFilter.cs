/*
 * Selects a low-pass filter for pulse tests: each instance pairs a filter number with a caption,
 * and Cmd sends it as "tr" followed by that number. AllFilters lists the predefined choices for
 * selection.
 */
using Peldetix.Device.Driver.Lib.Misc;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{


    public class TRTPFilter : mATOSCommand, ICaption
    {
        /// <summary> low pass filterfor pulse test </summary>
        public int Filter;

        /// <summary> No filter </summary>
        public static readonly TRTPFilter TP_No = new(0, "No");

        /// <summary> TP1 filter, 0.5Hz for pulse tests </summary>
        public static readonly TRTPFilter TP1_0Hz5 = new(1, "TP1 0.5Hz");

        /// <summary> TP2 filter, 0.5Hz for pulse tests </summary>
        public static readonly TRTPFilter TP2_0Hz5 = new(2, "TP2 0.5Hz");

        /// <summary> TP3 filter, 0.5Hz for pulse tests </summary>
        public static readonly TRTPFilter TP3_0Hz5 = new(3, "TP3 0.5Hz");

        /// <summary> TP5 filter, 0.8Hz for pulse tests </summary>
        public static readonly TRTPFilter TP5_0Hz8 = new(4, "TP5 0.8Hz");

        /// <summary> All filters </summary>
        public static readonly TRTPFilter[] AllFilters = { TP_No, TP1_0Hz5, TP2_0Hz5, TP3_0Hz5, TP5_0Hz8 };

        public TRTPFilter(int filter, string Caption) : base(Caption)
        {
            Filter = filter;
        }

        /// <summary>
        /// The number, not the caption, reaches the device, so TP5_0Hz8, built with number 4, sends
        /// "tr4".
        /// </summary>
        public override string Cmd => $"tr{Filter}";
    }
}
