/*
 * Models the magnetisation of each limb as a string of single characters. Applying a MagAction to
 * a MagState sets it to positive or negative, or leaves it unchanged for Zero, and Price rates how
 * costly such a step is from a given state. MagActions holds one action character per limb and can
 * be inverted or rotated, so phase B or C sees the same pattern shifted. MagnetizationCoreBase
 * holds one state character per limb and applies or compares such groups position by position.
 * String input is normalised on entry: unknown action characters become '0' and unknown state
 * characters '?'.
 */
using System;
using System.Text;

namespace Peldetix.Device.TransformerTable.Magnetization
{


    public static class MagnetizationExtensions
    {
        /// <summary>
        /// Umkehrung der Aktion 
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public static MagAction Invers(this MagAction action)
        {
            // Pos and Neg swap and Zero stays. Any value outside the three members also maps to
            // Zero.
            if (action == MagAction.Neg) return MagAction.Pos;
            if (action == MagAction.Zero) return MagAction.Zero;
            if (action == MagAction.Pos) return MagAction.Neg;
            return MagAction.Zero;
        }

        /// <summary>
        /// Wandelt Aktion in ein Zeichen
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public static char ToChar(this MagAction action)
        {
            // Works because each member's value is its character code.
            return (char)action;
        }

        /// <summary>
        /// Konvertiert ein Zeichen in eine Aktion
        /// </summary>
        /// <param name="action"></param>
        /// <returns>Aktion oder 0</returns>
        public static MagAction ConvertToMagAction(this char action)
        {
            // Any character other than 'P', 'N' or '0' yields Zero, e.g. '?' or 'p'.
            if (Enum.IsDefined(typeof(MagAction), (MagAction)action))
                return (MagAction)action;

            return MagAction.Zero;
        }


        #region MagState

        public static MagState DoAction(this MagState ActState, MagAction action)
        {
            // Neg and Pos overwrite the state whatever it was, Zero keeps it, and an undefined
            // action value makes it Unkn.
            if (action == MagAction.Neg) return MagState.Neg;
            if (action == MagAction.Zero) return ActState;
            if (action == MagAction.Pos) return MagState.Pos;
            return MagState.Unkn;
        }

        public static char ToChar(this MagState action)
        {
            return (char)action;
        }

        /// <summary>
        /// Konvertiert ein Zeichen in eine Aktion. Über das .Char, dass auch für MagAction gleich ist
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static MagState ConvertToMagState(this char c)
        {
            // Characters other than 'P', 'N', '0' and '?' become Unkn.
            if (Enum.IsDefined(typeof(MagState), (MagState)c))
                return (MagState)c;

            return MagState.Unkn;
        }

        /// <summary>
        /// Aufwand für Aktion vom ActState aus
        /// </summary>
        /// <param name="ActState"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static int Price(this MagState ActState, MagAction action)
        {
            // Reversing a saturated direction costs 2 and driving from Zero or Unkn to either
            // direction costs 1. A Zero action, or one that matches the current direction, costs
            // 0.
            switch (ActState)
            {
                case MagState.Pos:
                    if (action == MagAction.Neg)
                        return 2;
                    return 0;
                case MagState.Neg:
                    if (action == MagAction.Pos)
                        return 2;
                    return 0;
                case MagState.Zero:
                    if (action == MagAction.Pos || action == MagAction.Neg)
                        return 1;
                    return 0;
                case MagState.Unkn:
                    if (action == MagAction.Pos || action == MagAction.Neg)
                        return 1;
                    return 0;
                default: break;
            }
            return 0;
        }
        #endregion
    }

    /// <summary>
    /// Aktion für mehrere Schenkel
    /// </summary>
    public class MagActions
    {
        /// <summary>
        /// One action character per limb, which both constructors restrict to 'P', 'N' or '0'.
        /// </summary>
        public string MagAction { get; private set; }

        public MagActions(params MagAction[] mag)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in mag)
            {
                sb.Append(item.ToChar());
            }
            MagAction = sb.ToString();
        }
        /// <summary>
        /// Lowercase and other characters become '0', so "Px?" becomes "P00".
        /// </summary>
        public MagActions(string magAction)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in magAction)
            {
                sb.Append(item.ConvertToMagAction().ToChar());
            }
            MagAction = sb.ToString();
        }

        /// <summary>
        /// Entgegengesetze Aktion
        /// </summary>
        public MagActions InversAction
        {
            // Example: "PN0" inverts to "NP0".
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in MagAction)
                {
                    sb.Append(item.ConvertToMagAction().Invers().ToChar());
                }
                return new MagActions(sb.ToString());
            }
        }

        /// <summary>
        /// Erstes Zeichen an Ende stellen
        /// </summary>
        /// <returns></returns>
        public MagActions Next()
        {
            // Moves the first limb's action to the end, so "PN0" becomes "N0P". An empty string
            // makes Substring throw.
            string c = MagAction.Substring(0, 1);
            return new MagActions(MagAction.Remove(0, 1) + c);
        }
        public MagActions Phase(char c)
        {
            // Phase B is the pattern rotated once and C is rotated twice. Letters outside A to C,
            // in either case, throw.
            switch (c)
            {
                case 'A':
                case 'a':
                    return this;
                case 'B':
                case 'b':
                    return Next();
                case 'C':
                case 'c':
                    return Next().Next();
                default:
                    throw new ArgumentOutOfRangeException(nameof(c));
            }
        }
        public override string ToString()
        {
            return MagAction;
        }
    }

    /// <summary>
    /// Repräsentiert den Magnetisierungszustand des Wandlers anhand der Angaben MagAction. P-ositiv Halbwelle voll nutzen,
    /// N-egative Halbwelle voll, 0-keine Halbwelle ausserhalb der Bürde?, ?-unbekannt
    /// </summary>
    public class MagnetizationCoreBase
    {

        /// <summary>
        /// Holds only 'P', 'N', '0' or '?' because the setter normalises every character. Assigning
        /// null throws in the setter's foreach.
        /// </summary>
        private string _MagState;
        /// <summary>
        /// Beschreibung des Zustands
        /// </summary>
        public string MagState
        {
            get { return _MagState; }
            set
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in value)
                {
                    sb.Append(item.ConvertToMagState().ToChar());
                }
                _MagState = sb.ToString();
            }
        }

        public MagnetizationCoreBase(string s)
        {
            MagState = s;
        }
        /// <summary>
        /// Only 3 and 1 limbs get unknown states. Any other count gives an empty state, on which
        /// DoAction changes nothing and IsInversBetter returns false.
        /// </summary>
        public MagnetizationCoreBase(int Limbs)
        {
            switch (Limbs)
            {
                case 3:
                    MagState = "???";
                    break;
                case 1:
                    MagState = "?";
                    break;
                default:
                    MagState = "";
                    break;
            }
        }

        public void DoAction(MagActions actionGrp)
        {
            StringBuilder sb = new StringBuilder();
            // Walks the state length, so the action group needs at least as many characters, and
            // any extra actions are ignored.
            for (int i = 0; i < MagState.Length; i++)
            {
                sb.Append(MagState[i].ConvertToMagState().DoAction(actionGrp.MagAction[i].ConvertToMagAction()).ToChar());
            }
            MagState = sb.ToString();
        }

        /// <summary>
        /// Aktion ist entgegengesetzt günstiger
        /// </summary>
        /// <returns></returns>
        public bool IsInversBetter(MagActions actionGroup)
        {
            // Wieviele Phasen stimmen schon?
            int ac = 0;
            int inv = 0;
            // Sums the cost of the group as given and of its inverse over all limbs, and a tie
            // keeps the given direction. Example: state "PPN" with actions "NNP" costs 2+2+2 = 6,
            // while the inverse "PPN" costs 0, so the result is true.
            for (int i = 0; i < MagState.Length; i++)
            {
                MagState state = MagState[i].ConvertToMagState();
                var price1 = state.Price(actionGroup.MagAction[i].ConvertToMagAction());
                ac += price1;
                var price = state.Price(actionGroup.MagAction[i].ConvertToMagAction().Invers());
                inv += price;
            }
            return inv < ac;
        }

        public override string ToString()
        {
            return MagState;
        }
    }
}
