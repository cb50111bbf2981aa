/*
 * Holds an integer min/max reading pair, reports its span, tests it against a symmetric limit and
 * scales it into doubles.
 */
namespace Peldetix.Device.Driver.DrabeDex.DRM
{

    public struct DRM_MinMax_int
    {
        public int Min;
        public int Max;
        public DRM_MinMax_int(int min, int max)
        {
            Min = min;
            Max = max;
        }
        public bool isClipping(int Value)
        {
            // With Value 100, a Min of -120 or a Max of 101 counts as clipping.
            return Max > Value || Min < -Value;
        }

        public int ValueMinMax => Max - Min;

        public static MinMax_dbl operator *(DRM_MinMax_int a, double sc)
        {
            return new MinMax_dbl(a.Min * sc, a.Max * sc);
        }

    }
}
