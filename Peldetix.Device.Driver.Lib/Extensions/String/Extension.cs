using System.Linq;

namespace Peldetix.Device.Driver.Lib.Extensions.String
{
    public static class Extension
    {
        /// <summary>
        /// Kürzt einen String bis zum ersten Vorkommen des angegebenen Zeichens
        /// </summary>
        public static string SkipEnd(this string InString, char SplitChar)
        {
            return InString.Split(SplitChar).First();
        }

    }
}
