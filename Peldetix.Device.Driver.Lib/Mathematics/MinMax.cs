/*
 * Tracks the smallest and largest of a set of numbers. MinMax starts from opposite infinities so
 * that the first finite value sets both bounds, accepts values through its constructors or
 * NewValue, and reports through isValid whether both bounds have moved. MinMaxInt does a single
 * pass over an integer sequence.
 */
namespace Peldetix.Device.Driver.Lib.Mathematics
{
    /// <summary>
    /// Class to determine Maxima and Minima
    /// </summary>
    public class MinMax
    {
        public double MaxVal = double.NegativeInfinity;
        public double MinVal = Double.PositiveInfinity;


        public MinMax(double[] arr)
        {
            if (arr == null) return;
            foreach (double value in arr)
                NewValue(value);
        }

        public MinMax(float[] arr)
        {
            if (arr == null) return;
            foreach (float value in arr)
                NewValue(value);
        }

        public MinMax()
        {
        }

        public void NewValue(double Val)
        {
            // NaN is skipped here.
            if (Double.IsNaN(Val)) return;

            this.MinVal = Math.Min(this.MinVal, Val);
            this.MaxVal = Math.Max(this.MaxVal, Val);
        }

        /// <summary>
        /// Finds Min and Max of a subset of passed array
        /// </summary>
        /// <param name="arr">Array of Numbers, can be Null</param>
        /// <param name="Start">Start-Position</param>
        /// <param name="Anzahl">Number of Values</param>
        public MinMax(float[] arr, int Start, int Anzahl)
        {
            // The index wraps modulo the array length. With length 10, Start 8 and Anzahl 4 it
            // reads 8, 9, 0, 1. Any exception, such as modulo by zero on an empty array, is
            // swallowed and leaves the bounds at their start values. NaN entries fail both
            // comparisons and so are skipped.
            try
            {
                if (arr == null) return;
                for (int i = 0; i < Anzahl; i++)
                {
                    int ii = (Start + i) % arr.Length;
                    if (arr[ii] < this.MinVal)
                        this.MinVal = arr[ii];
                    if (arr[ii] > this.MaxVal)
                        this.MaxVal = arr[ii];
                }
            }
            catch { }
        }

        public void Clear()
        {
            this.MaxVal = Double.NegativeInfinity;
            this.MinVal = Double.PositiveInfinity;
        }

        /// <summary>
        /// This is false while either bound still holds an infinity: after Clear, when every input
        /// was NaN, or when an infinite value was passed in.
        /// </summary>
        public bool isValid => !(Double.IsInfinity(this.MaxVal) || (Double.IsInfinity(this.MinVal)));
    }

    public class MinMaxInt
    {
        /// <summary>
        /// Empty input leaves MinVal above MaxVal (Int32.MaxValue and Int32.MinValue), with no
        /// validity flag to show it.
        /// </summary>
        public int MaxVal = Int32.MinValue;
        public int MinVal = Int32.MaxValue;

        public MinMaxInt(IEnumerable<int> arr)
        {
            if (arr == null) return;
            foreach (int value in arr)
            {
                if (value < this.MinVal)
                    this.MinVal = value;
                if (value > this.MaxVal)
                    this.MaxVal = value;
            }
        }

    }
}
