/*
 * Holds device parameter containers, event-argument types, measurement flags and the helpers that
 * turn parameter text into values. Parameters groups gain corrections, calibration info and
 * per-channel mux shunts. The ParameterHandling overloads share one convention: they return false
 * when the text was accepted, including marker strings mapped to NaN or an infinity, and true when
 * it could not be used. TrafoTR and TrafoWR pair a transformer combination with its measurement
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class Parameters
    {
        public Dictionary<string, clGainKorr> GainKorr; // name is TR / WR / TF 
        /// <summary>
        /// The constructor does not create this collection, so it stays null until assigned
        /// elsewhere.
        /// </summary>
        public Collection<clGainKorr> GainKorrFreq;
        public ClCalibInfo CalibInfo;
        public Dictionary<string, IChannelShunts> MuxShunts;

        public Parameters()
        {
            GainKorr = new Dictionary<string, clGainKorr>();
            CalibInfo = new ClCalibInfo();
            // I1 and I2 are pre-seeded with zero shunts, so lookups by those two keys succeed
            // before any values are loaded.
            MuxShunts = new Dictionary<string, IChannelShunts> { { "I1", new IChannelShunts(0, 0) }, { "I2", new IChannelShunts(0, 0) } };

        }

        /// <summary>
        /// One named set of a UI correction and four further correction factors.
        /// </summary>
        public class clGainKorr
        {
            public string Name; // name is TR / WR / TF 
            public float UIcorr, Corr1, Corr2, Corr3, Corr4;
            public bool ValuesChanged;

            public clGainKorr(string name, float uicorr, float corr1, float corr2, float corr3, float corr4)
            {
                Name = name;
                UIcorr = uicorr;
                Corr1 = corr1;
                Corr2 = corr2;
                Corr3 = corr3;
                Corr4 = corr4;
            }

            public override string ToString()
            {
                // Each factor is printed as a percentage with four decimals in the current
                // culture. For example, 0.0012 becomes 0.1200 % under the invariant culture.
                return $"{Name},{UIcorr:P4},{Corr1:P4},{Corr2:P4},{Corr3:P4},{Corr4:P4}";
            }

        }

        /// <summary>
        /// Stores 16 values as a 4 by 4 grid in row order. p selects the row and m the column, so
        /// p=2, m=1 reads slot 2*4+1 = 9. p and m are expected in 0..3, and an index past 15 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public class PhMosOfs
        {
            readonly double[] Values = new double[4 * 4];

            public PhMosOfs(string s)
            {
                Parse(s);
            }
            public override string ToString()
            {
                var tmp = new System.Text.StringBuilder();

                foreach (double val in Values)
                {
                    // Writes all 16 values with one decimal each, then trims the last comma so the
                    // string has 16 comma-separated fields.
                    tmp.Append($"{val:F1},");
                }
                return tmp.ToString().TrimEnd(',');
            }

            /// <summary>
            /// Values are replaced only when the text splits into exactly 16 fields; otherwise they
            /// stay as they were, which is all zeros after construction. Double.Parse uses the
            /// current culture and throws FormatException on a bad field, after the earlier fields
            /// have already been written.
            /// </summary>
            public void Parse(string s)
            {
                var vals = s.Split(',');
                if (vals.Length == (4 * 4))
                {
                    for (int i = 0; i < (4 * 4); i++)
                    {
                        Values[i] = Double.Parse(vals[i]);
                    }
                }
            }
            public double GetValue(int p, int m)
            {
                return Values[p * 4 + m];
            }

            public void SetValue(int p, int m, double Val)
            {
                Values[p * 4 + m] = Val;
            }
        }

        /// <summary>
        /// A string-keyed dictionary of arbitrary objects, with nothing added to the base type.
        /// </summary>
        public class ClCalibInfo : Dictionary<string, object>
        {
            public ClCalibInfo()
            {
            }
        }

        /// <summary>
        /// High and low shunt values for one channel, as stored in MuxShunts.
        /// </summary>
        public class IChannelShunts
        {
            public float ShuntH, ShuntL;
            public bool ValuesChanged;
            public IChannelShunts(float H, float L)
            {
                ShuntH = H;
                ShuntL = L;
            }
        }
    }

    public class NewSettingsEventArgs : EventArgs
    {
        public Devices.mATOSCommand parameter;
        public NewSettingsEventArgs(Devices.mATOSCommand cmd)
        {
            parameter = cmd;
        }
    }


    /// <summary>
    /// Button events pass null to the base constructor, so parameter is null here and Button
    /// carries the action.
    /// </summary>
    public class NewSettingsButtonEventArgs : NewSettingsEventArgs
    {
        public enum Buttoncontrol
        {
            None,
            Cont,
            Next,
            Go,
            // End of an interval measurement: show the result (single mode) or print it.
            Display,
            Print
        }
        public Buttoncontrol Button { get; }
        public NewSettingsButtonEventArgs(Buttoncontrol cmd) : base(null)
        {
            Button = cmd;
        }
    }

    public class NotificationEventArgs : EventArgs
    {
        public Exception ex;

        public NotificationEventArgs(Exception ex)
        {
            this.ex = ex;
        }
    }

    /// <summary>
    /// Per-measurement flags that are passed around as one object; Clone gives an independent copy.
    /// </summary>
    public class mAtosMeasurementFlgs // could be converted to a uint I know - but this said to be simpler to read ...
    {
        public bool bFirst, bLast, bShow, bStore, bClear, bCalc, bStable;
        public bool bEnd;
        public bool bSkipDemag;  // only for DRM
        public bool bHold = false;


        public mAtosMeasurementFlgs() { }

        /// <summary>
        /// Copies all ten flags, so a clone can be changed without touching the source.
        /// </summary>
        public mAtosMeasurementFlgs(mAtosMeasurementFlgs f)
        {
            bCalc = f.bCalc;
            bClear = f.bClear;
            bFirst = f.bFirst;
            bLast = f.bLast;
            bShow = f.bShow;
            bStore = f.bStore;
            bStable = f.bStable;
            bEnd = f.bEnd;
            bHold = f.bHold;
            bSkipDemag = f.bSkipDemag;

        }

        public mAtosMeasurementFlgs Clone() => new mAtosMeasurementFlgs(this);

        /// <summary>
        /// Resets eight flags but leaves bHold and bSkipDemag as they are.
        /// </summary>
        public void ClearAllFlags()
        {
            bCalc = bClear = bFirst = bLast = bShow = bStore = bStable = bEnd = false;
        }

        /// <summary>
        /// Builds a compact code from the set flags in a fixed order. For example, bFirst with
        /// bStore gives "FSt", and no set flags gives an empty string; bStable has no code.
        /// </summary>
        public override string ToString()
        {
            var s = new System.Text.StringBuilder();
            if (bHold) s.Append("H");
            if (bFirst) s.Append("F");
            if (bLast) s.Append("L");
            if (bClear) s.Append("Cl");
            if (bShow) s.Append("Sh");
            if (bStore) s.Append("St");
            if (bCalc) s.Append("Ca");
            if (bEnd) s.Append("E");
            if (bSkipDemag) s.Append("Sk");
            return s.ToString();
        }

        /// <summary>
        /// Returns one letter for the first set flag in the order Clear, First, Last, Show, Calc,
        /// Hold, or "?" if none of these is set. bStore, bStable, bEnd and bSkipDemag do not affect
        /// the result.
        /// </summary>
        public string ToString1()
        {
            if (bClear) return "C";
            if (bFirst) return "F";
            if (bLast) return "L";
            if (bShow) return "S";
            if (bCalc) return "R";
            if (bHold) return "H";
            return "?";
        }
    }

    /// <summary>
    /// Every overload returns false on success and true on failure, which is the reverse of
    /// TryParse.
    /// </summary>
    public static class ParameterHandling
    {
        /// <summary>
        /// Null or empty text gives true with 0. Convert.ToInt32 uses the current culture, and its
        /// exceptions for non-integer or out-of-range text are caught, so these cases also return
        /// true with val still 0.
        /// </summary>
        public static bool GetValue(string parameter, out int val)
        {
            val = 0;
            if (!string.IsNullOrEmpty(parameter))
            {
                try
                {
                    val = Convert.ToInt32(parameter);
                    return false; // fehlerfrei geparst 
                }
                catch
                {
                }
            }

            return true;
        }

        /// <summary>
        /// The parameter must not be null, or Contains throws. Markers are checked before parsing:
        /// "***" gives NaN, "---" gives negative infinity and "+++" gives positive infinity, all
        /// counted as success. Otherwise the text is parsed with the invariant culture, so "1.5e3"
        /// gives 1500, and a failed parse returns true with val 0.
        /// </summary>
        public static bool GetValue(string parameter, out float val)
        {
            val = float.NaN;

            if (parameter.Contains("***")) return false; // no value at all 
            if (parameter.Contains("---")) { val = float.NegativeInfinity; return false; } // regulation blocked
            if (parameter.Contains("+++")) { val = float.PositiveInfinity; return false; } // Range up / down 

            return !float.TryParse(parameter, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        }

        public static bool GetValue(string parameter, out double val)
        {
            val = double.NaN;

            // Unlike the float overload, text containing "NaN" is also accepted here as having no
            // value.
            if (parameter.Contains("***") || parameter.Contains("NaN")) return false; // no value at all
            if (parameter.Contains("---")) { val = double.NegativeInfinity; return false; } // regulation blocked
            if (parameter.Contains("+++")) { val = double.PositiveInfinity; return false; } // Range up / down 

            return !double.TryParse(parameter, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// The factor is applied even when parsing failed. For example, "2.5" with factor 1e3 gives
        /// 2500, NaN stays NaN, and an infinity keeps its sign for a positive factor.
        /// </summary>
        public static bool GetValueScale(string parameter, double factor, out double val)
        {
            var r = GetValue(parameter, out double val1);
            val = val1 * factor;
            return r;
        }

        /// <summary>
        /// Null or empty text returns false with NaN, the same as the "no value" markers.
        /// </summary>
        public static bool GetValuePrefix(string parameter, out double val)
        {
            val = double.NaN;

            if (string.IsNullOrEmpty(parameter))
                return false;

            // Trim strips the unit letters and spaces only at both ends, and "Ohm" is removed
            // anywhere. For example, "4.7 kΩ" becomes "4.7 k" and "5 kOhm" becomes "5 k".
            var fact = parameter.Trim(new char[] { 'V', 'Ω', 'A', ' ' }).Replace("Ohm", ""); //  Einheiten entfernen

            double factor = 1;
            // The first matching letter decides the factor, with u checked before m, m before k,
            // and k before M. For example, "10 m" gives 0.001.
            if (fact.Contains("u"))
                factor = 0.000001;
            else if (fact.Contains("m"))
                factor = 0.001;
            else if (fact.Contains("k"))
                factor = 1e3;
            else if (fact.Contains("M"))
                factor = 1e6;

            // All four prefix letters are removed before parsing, and the leftover space is
            // allowed by NumberStyles.Float. So "4.7 k" becomes 4.7 times 1e3 = 4700.
            fact = fact.Replace("m", "").Replace("u", "").Replace("M", "").Replace("k", "");

            return GetValueScale(fact, factor, out val);
        }

        public static bool GetValue(string parameterReal, string parameterImaginary, out System.Numerics.Complex val)
        {
            // The non-short-circuit | makes sure both parts are always parsed and both out values
            // are set.
            bool r = GetValue(parameterReal, out double real) | GetValue(parameterImaginary, out double imaginary);

            // The value is built even when a part failed, using the NaN, infinity or 0 that the
            // failed part produced. r is true if either part failed.
            val = new System.Numerics.Complex(real, imaginary);
            return r;
        }

        /// <summary>
        /// Returns false with val set to the parameter exactly as given, null included.
        /// </summary>
        public static bool GetValue(string parameter, out string val)
        {
            try
            {
                val = parameter;
            }
            catch
            {
                val = string.Empty;
                return true; // von hinten aufgesammelt
            }

            return false;
        }

        /// <summary>
        /// An empty string, null or malformed text gives version 0.0 and true. Null is caught
        /// because new Version throws ArgumentNullException for it. "1.2.3" gives 1.2.3 and false.
        /// </summary>
        public static bool GetValue(string parameter, out Version val)
        {

            try
            {
                if (parameter == "")
                {
                    val = new Version(0, 0);
                    return true; // von hinten aufgesammelt
                }

                val = new Version(parameter);
            }
            catch
            {
                val = new Version(0, 0);
                return true; // von hinten aufgesammelt
            }

            return false;
        }
    }

    public class TrafoTR
    {
        public Transformer.TrafoCombinationsKZ TrafoKZ;
        public Devices.TRMeasureParameter MeasParameter;
        public override string ToString()
        {
            // Prints the combination and VG separated by a comma, with a trailing space.
            return $"{TrafoKZ.TrafoCombi},{TrafoKZ.VG} ";
        }
    }

    public class TrafoWR
    {
        public Transformer.TrafoCombinationsKZ TrafoKZ;

        public Devices.WRMeasureParameter MeasParameter;

        // WR Messmode
        public DeviceControlDev.eWRMeasureMode WRMeasureMode;

        public override string ToString()
        {
            return $"{TrafoKZ.TrafoCombi},{TrafoKZ.VG} ";
        }
    }
}
