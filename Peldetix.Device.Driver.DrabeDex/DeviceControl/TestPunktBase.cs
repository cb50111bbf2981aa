/*
 * Defines a self-test point: its label, caption, relay settings, extra commands, limits, measured
 * value, text result and pass state. Pass can be set by test code or toggled by hand. PassOverride
 * marks a manual pass so that strPassFail shows it in lower case. The generic subclass adds a
 * typed Result, a lookup by Bez, and Clear, which resets the measurement and the verdict.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public abstract class TestPunktBase
    {
        #region Properties

        public List<mATOSCommand> AdditionalCommands = new List<mATOSCommand>();
        public string             Bez;
        public string             Caption;

        public         Ranges Ranges { get; set; }
        public         string RelH;
        public         string RelX;
        public         bool   SkipTestWhenInArray;
        private bool?  _Pass;
        /// <summary>
        /// Set by PassManualToggle and cleared by every assignment through Pass.
        /// </summary>
        public bool PassOverride;

        public string strResult { get; set; }

        public double ValueExpected = double.NaN;
        public double Value { get; set; }
        public double Diff { get; set; }
        #endregion Properties

        protected TestPunktBase(string bez, string cap, string relH, string relX)
        {
            Bez     = bez;
            Caption = cap;
            RelH    = relH ?? string.Empty;
            RelX    = relX ?? string.Empty;

        }
        /// <summary>
        /// Add, Add2 and Add3 only append, so an object initializer can list several commands
        /// without replacing earlier ones.
        /// </summary>
        public mATOSCommand Add  { set => AdditionalCommands.Add(value); }
        public mATOSCommand Add2 { set => AdditionalCommands.Add(value); }
        public mATOSCommand Add3 { set => AdditionalCommands.Add(value); }
        public string RelByNames
        {
            set
            {
                // Earlier commands are dropped and replaced by one WRRelByName built from the
                // pipe-separated names, so "K1|K2" gives two names; a null value throws.
                if (AdditionalCommands.Count > 0)
                {
                    AdditionalCommands.Clear();
                }
                AdditionalCommands.Add(new WRRelByName(value.Split('|')));

            }
        }
        public string RelConfig
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // RelH is trimmed and followed by a colon only when RelX is also set, and RelX is
                // appended untrimmed: " K1 " and "K2" give "K1:K2", while an empty RelH gives just
                // RelX.
                if (!string.IsNullOrEmpty(RelH))
                {
                    sb.Append(RelH.Trim());
                    if (!string.IsNullOrEmpty(RelX))
                    {
                        sb.Append(":");
                    }
                }

                sb.Append(RelX);
                return sb.ToString();
            }
        }

        public string strPassFail
        {
            get
            {
                if (!_Pass.HasValue) return @"?  ";
                // null shows "?  ", false shows -fail-, and true shows Pass, or pass when the pass
                // came from a manual toggle.
                return _Pass.Value ? (PassOverride ? "pass" : "Pass") : "-fail-";
            }
        }

        public string ToString(string res) => $"{Bez,-18} {Caption,-12} {RelConfig,-20} {res,-36}";
        public string ToString_bez_res(string bez, string res) => $"{bez,-18} {res,-70}";
        public string ToString_bez_cap(string bez, string cap) => $"{bez,-18} {cap,-70}";

        /// <summary>
        /// Before a result exists only Bez and Caption are shown; after that, the result padded to
        /// 85 characters is followed by the pass text.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(strResult))
            {
                return ToString_bez_cap(Bez, Caption);
            }

            return $"{strResult,-85} {strPassFail}";

        }

        public void SendInfo()
        {
            DeviceControlDev.GetInstance().SendInfo(MAtosMessage.SelftestResultMessage, this);
        }

        public bool? Pass
        {
            get => _Pass;
            set
            {
                _Pass = value;
                PassOverride = false;
            }
        }
        /// <summary>
        /// Switches between passed and unset: true becomes null, while false or null becomes true.
        /// PassOverride is set after the assignment because the Pass setter resets it.
        /// </summary>
        public void PassManualToggle()
        {
            if (Pass == true)
            {
                Pass = null;
            }
            else
            {
                Pass = true;
                PassOverride = true;
            }
        }

    }

    public class TestPunktBase<T1> : TestPunktBase
        where T1 : GotResult
    {
        public T1 Result;

        public TestPunktBase(string bez, string cap, string relH, string relX)
            : base(bez, cap, relH, relX)
        {
            Bez     = bez;
            Caption = cap;
            RelH    = relH ?? string.Empty;
            RelX    = relX ?? string.Empty;
        }

        /// <summary>
        /// Returns every entry whose Bez equals Find_bez exactly (case-sensitive), in table order;
        /// no match gives an empty list.
        /// </summary>
        public static List<T> Find<T>(T[] Table, string Find_bez)
            where T : TestPunktBase<T1>
        {
            return Table.Where(s => s.Bez == Find_bez).ToList();
        }


        /// <summary>
        /// Resets Value, Result, strResult and Pass, and clears PassOverride through Pass;
        /// ValueExpected, Diff and AdditionalCommands are kept.
        /// </summary>
        public void Clear()
        {
            Value         = double.NaN;
            Result        = default;
            strResult     = null;
            Pass          = null;
        }

    }
}
