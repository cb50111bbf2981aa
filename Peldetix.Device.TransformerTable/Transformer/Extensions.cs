/*
 * Extension methods that turn winding sides and relay codes into names, numbers or terminal
 * strings. Side names come from WindingSystem, and relay codes are rendered through the current
 * TerminalNames.Actual table, with H codes on the primary side, X codes on the secondary side and
 * combinations on both.
 */
using Peldetix.Device.TransformerTable.Standard;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public static class Extensions
    {
        public static string ToLongString(this WS ws)
        {
            return WindingSystem.GetWSLongName(ws);
        }

        public static string ToShortString(this WS ws)
        {
            return WindingSystem.GetWSShortName(ws);
        }

        public static int ToNumber(this WS ws)
        {
            // Returns the enum's underlying value, so renumbering WS members changes every result.
            return (int)ws;
        }

        public static string ToTermString(this RelaisCodeH relaisCodeH)
        {
            return TerminalNames.Actual.GetRelaisConfig(relaisCodeH, WS.Primary);
        }

        public static string ToTermString(this RelaisCodeX relaisCodeX)
        {
            return TerminalNames.Actual.GetRelaisConfig(relaisCodeX, WS.Secondary);
        }

        public static string ToTermString(this RelaisCodeCombi combi)
        {
            return TerminalNames.Actual.GetRelaisConfig(combi, WS.Primary, WS.Secondary);
        }
    }
}
