/*
 * Returns the terminal-pair labels for a winding with 2, 3 or 4 connection points.
 */
namespace Peldetix.Device.TransformerTable.Transformer
{
    public  class WindingTerminals
    {
        private static string[] WindingTerminals_2 = { "1-2" };
        private static string[] WindingTerminals_3 = { "1-2", "2-3", "3-1" };
        private static string[] WindingTerminals_4 = { "1-2", "2-3", "3-1", "1-0", "2-0", "3-0" };

        /// <summary>
        /// The returned arrays are shared static instances, so writing into one changes it for
        /// every later call.
        /// </summary>
        public static string[] GetWindingTerminals(int N)
        {
            switch (N)
            {
                case 2: return WindingTerminals_2;
                case 3: return WindingTerminals_3;
                case 4: return WindingTerminals_4;
                // Any other count gives a new empty array rather than null.
                default: return new string[0];
            }

        }
    }
}
