/*
 * Holds an inclusive integer span in which To one below From marks an empty span of length zero,
 * and widens or narrows that span field by field against another span or against single bounds.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public struct DRM_RangeX
    {
        public int From;
        public int To;

        public int length
        {
            // Inclusive count: 3..5 gives 3, and 4..3 gives 0.
            get { return (To - From + 1); }
        }

        public DRM_RangeX(int from, int to)
        {
            From = from;
            // Clamps a reversed pair to an empty span instead of a negative length: (5, 2) stores
            // 5..4.
            To = Math.Max(from - 1, to);
        }



        public DRM_RangeX(DRM_RangeX r)
        {
            From = r.From;
            To = r.To;
        }

        public void Clear()
        {
            From = 0;
            To = -1;
        }

        public void MinMax(DRM_RangeX r)
        {
            From = Math.Min(From, r.From);
            To = Math.Max(To, r.To);
        }
        public void Min(DRM_RangeX r)
        {
            From = Math.Min(From, r.From);
            To = Math.Min(To, r.To);
        }

        public void Max(DRM_RangeX r)
        {
            From = Math.Max(From, r.From);
            To = Math.Max(To, r.To);
        }

        /// <summary>
        /// Each default is the identity for its Min or Max, so an omitted bound keeps its field;
        /// MinMax(to: 7) only raises To.
        /// </summary>
        public void MinMax(int from = int.MaxValue, int to = int.MinValue)
        {
            From = Math.Min(From, from);
            To = Math.Max(To, to);
        }
        public void Min(int from = int.MaxValue, int to = int.MaxValue)
        {
            From = Math.Min(From, from);
            To = Math.Min(To, to);
        }

        public void Max(int from = int.MinValue, int to = int.MinValue)
        {
            From = Math.Max(From, from);
            To = Math.Max(To, to);
        }
        /// <summary>
        /// Goes through the clamping constructor, unlike the instance forms.
        /// </summary>
        public static DRM_RangeX MinMax(DRM_RangeX a, DRM_RangeX b)
        {
            return new DRM_RangeX(Math.Min(a.From, b.From), Math.Max(a.To, b.To));
        }

        public void ForEach(Action<int> action)
        {
            // An empty span runs the action zero times.
            for (int i = From; i <= To; i++)
                action.Invoke(i);
        }

        public override string ToString()
        {
            return $"{From}->{To}";
        }
    }
}
