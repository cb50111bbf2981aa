/*
 * Holds a device's type, its hardware and firmware identity and its calibration data. MAtosTypes
 * are fixed descriptors looked up by numeric code. HWFW records format name, version and serial
 * number into display text, which ListAllParameter writes line by line into a StringBuilder.
 * DeviceParameter owns one record per board, the option flags and the calibration Parameters.
 * Calibration dates live in Parameter.CalibInfo as "!DDMMYYYY" text; the date properties parse
 * that text back and fall back to defaults when an entry is missing or unreadable.
 */
using System;
using System.Linq;
using System.Text;


using Peldetix.Device.Driver.DrabeDex.Devices;

using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	/// <summary>
	/// Describes a device type; the flags are derived once from the code in the constructor and are
	/// plain public fields afterwards.
	/// </summary>
	public class MAtosTypes
	{
		public AtosTypes Code;
		public string Name;
		public bool isPresent;
		public bool ismAtos;
		public bool isSimulation;
		public bool isRack;


		public static readonly MAtosTypes NoDevice=new MAtosTypes(AtosTypes.NoDeviceFound,"NoDeviceFound");
		public static readonly MAtosTypes unkn = new MAtosTypes (AtosTypes.unkn, "unkn");
		public static readonly MAtosTypes mAtos = new MAtosTypes(AtosTypes.mAtos, "mAtos");
		public static readonly MAtosTypes mAtosSim = new MAtosTypes(AtosTypes.mAtosSim, "mAtosSim");
		/// <summary>
		/// FindType searches only this array, which holds mAtos and mAtosSim.
		/// </summary>
		public static readonly object[] AllmAtos = { mAtos, mAtosSim};

		public enum AtosTypes
		{
			NoDeviceFound=-1,
			unkn=0,
			mAtos=1,
			mAtosRack=2,
			mAtosSim=99
		}

		public MAtosTypes(AtosTypes Cd, string Na)
		{
			Code=Cd;
			Name=Na;
			// Every code other than NoDeviceFound counts as present, unkn included.
			isPresent = Cd!= AtosTypes.NoDeviceFound;
			this.ismAtos = Cd == AtosTypes.mAtos;
			this.isSimulation = Cd == AtosTypes.mAtosSim;
			this.isRack = false;
		}

		/// <summary>
		/// Linear search comparing each entry's enum value with Cd: 99 yields mAtosSim, while 2 or
		/// -1 yield unkn because neither is in AllmAtos.
		/// </summary>
		public static MAtosTypes FindType(int Cd)
		{
			foreach(MAtosTypes type in AllmAtos)
			{
				if ((int)type.Code==Cd)
                {
					return type;
                }
            }
			return unkn;
        }
		public override string ToString()
		{
			return Name;
		}

	}

	public class HWFW
	{
		public string Name;
		public string RAN;
		public string SN;
		public int iSN;
		public System.Version Vers { 
			get {return _Vers; }
			set {
				// The setter also refreshes StrVers, with the minor part padded to two digits, so
				// Version(1,5) gives "1.05"; a null value throws here.
				_Vers = value;StrVers= $"{value.Major}.{value.Minor:D02}";
			} 
		}
		/// <summary>
		/// Packs the version as Major*100+Minor, so 1.5 becomes 105; a minor of 100 or more
		/// overlaps the next major.
		/// </summary>
		public int Vers_Vvv { get { return this.Vers.Major*100 + this.Vers.Minor; } }
		public string StrVers { get; private set; }
		/// <summary>
		/// Returns the SN text when it is set; otherwise splits iSN into thousands and remainder,
		/// each three digits, so 12345 gives "012-345".
		/// </summary>
		public string StrSN { get 
			{
				if (!string.IsNullOrEmpty(SN))
				{
					return SN;
				} else
				{
					return $"{this.iSN / 1000:D03}-{(iSN % 1000):D03}";
				}
			} 
		}

		/// <summary>
		/// Assigning this field directly skips the Vers setter, so StrVers keeps its old text.
		/// </summary>
		public System.Version _Vers;


		public HWFW()
		{
			this.RAN = this.SN = this.Name =  string.Empty;
			this.Vers = new Version(0, 0);
			this.iSN = 0;
		}
		/// <summary>
		/// Any version string that Version cannot parse falls back to 0.0. SN is left unset, so
		/// StrSN formats iSN.
		/// </summary>
		public HWFW(string Name, string RAN, string Vers, int iSN)
		{
			this.Name = Name;
			this.RAN = RAN;
			try
			{
				this.Vers = new Version(Vers);
			} catch
			{
				this.Vers = new Version(0, 0);
			}
			this.iSN = iSN;
		}

		public override string ToString()
		{
			// The serial part is appended only for a positive iSN, for example
			// "Main,X-1.05,012-345".
			if (this.iSN > 0)
            {
				return $"{Name},{RAN}-{this.StrVers},{this.StrSN}";
			} else
            {
				return $"{Name},{RAN}-{this.StrVers}";
			}
			
		}
	}

	public class Equipment : HWFW
    {
        public MAtosTypes mAtosType;
        public float F0, F1, F2, F3;

        /// <summary>
        /// Placeholder equipment named "No" with version 0.0, typed NoDevice until real data
        /// replaces it.
        /// </summary>
        public Equipment():base("No","0","0.0",0)
        {
            this.mAtosType = MAtosTypes.NoDevice;
        }
        public Equipment(string Name, string RAN, string Vers, int iSN) 
			: base(Name, RAN, Vers, iSN)
        {
            this.mAtosType = MAtosTypes.mAtos;
        }
    }

    public class BoardMUX : HWFW
    {
        public int Type;
		public float F0, F1, F2, F3;
    }

    public class FW : HWFW
    {
        public string HexFilePattern;
    }

    public class DeviceParameter 
	{
		#region Eigenschaften

		/// <summary>
		/// Optionen: OVP, BAT (Battery On), ICL (Current Limit)
		/// </summary>
		public DCOptionGroup Options;
		/// <summary>
		/// Each option property reads or writes the Value of the entry stored under that key in
		/// Options.
		/// </summary>
		public bool OptBatt { get { return Options["BAT"].Value; } set { Options["BAT"].Value = value; } }
		public bool OptOVP { get { return Options["OVP"].Value; } set { Options["OVP"].Value = value; } }
		public bool OptESC { get { return Options["ESC"].Value; } set { Options["ESC"].Value = value; } }
		public bool OptICL { get { return Options["ICL"].Value; } set { Options["ICL"].Value = value; } }
		public Equipment Equip;
        public HWFW HWMain;
        public HWFW FWMain;

        public BoardMUX HWMUX;

        public HWFW FWTR;
        public HWFW HWTR;

        public HWFW HWTrafo;
        public HWFW HWPS;



        /// <summary>
        /// Kalibrierparameter Uin,Iin,R2-wire, Korrektur P0-0
        /// </summary>
        public Parameters Parameter;
		public float Res2, Res3;
		/// <summary>
		/// Strips the leading '!', pads a 7-character day without a leading zero to 8, then slices
		/// DDMMYYYY: "!1052020" becomes "01052020", which is 1 May 2020. Any parse or range failure
		/// returns the fixed default.
		/// </summary>
		public DateTime CalibDate
        {
			get
            {
				object o;
				if (this.Parameter.CalibInfo.TryGetValue("Date", out o))
                {
					try
                    {
                        string sDate = o.ToString().TrimStart('!');
                        if (sDate.Length==7)
                        {
                            sDate = "0" + sDate;
                        }
						int d = Convert.ToInt32(sDate.Substring(0, 2));
						int m = Convert.ToInt32(sDate.Substring(2, 2));
						int y = Convert.ToInt32(sDate.Substring(4, 4));
						return new DateTime(y, m, d);
					}
					catch
					{

					}
				}
				return new DateTime(2014, 1, 1);
            }
			set
            {
				// The stored form has a leading "!", which the getter strips before parsing.
				this.Parameter.CalibInfo["Date"] = $"!{value.Day:D02}{value.Month:D02}{value.Year:D04}";
            }
        }

		/// <summary>
		/// Parsed like CalibDate; if the entry is missing or unreadable, it defaults to the
		/// calibration date plus two years.
		/// </summary>
		public DateTime CalibDueDate
		{
			get
			{
				object o;
				if (this.Parameter.CalibInfo.TryGetValue("DueDate", out o))
				{
					try
					{
						string sDate = o.ToString().TrimStart('!');
						if (sDate.Length == 7)
						{
							sDate = "0" + sDate;
						}
						int d = Convert.ToInt32(sDate.Substring(0, 2));
						int m = Convert.ToInt32(sDate.Substring(2, 2));
						int y = Convert.ToInt32(sDate.Substring(4, 4));
						return new DateTime(y, m, d);
					}
					catch
					{

					}
				}
				return this.CalibDate.AddYears(2);
			}
			set
			{
				this.Parameter.CalibInfo["DueDate"] = $"!{value.Day:D02}{value.Month:D02}{value.Year:D04}";
			}
		}

		#endregion
		/// <summary>
		/// True, wenn letzte Kalibrierung gültig
		/// </summary>
		public bool IsCalibValid()
        {
			// Counts as valid only when the "Valid" entry's text is exactly "1"; a missing entry
			// means not valid.
			return this.Parameter.CalibInfo.ContainsKey("Valid") && this.Parameter.CalibInfo["Valid"].ToString() == "1";
		}

        public IDevice mAtosDevice { get; private set; }

        #region Konstruktoren
        /// <summary>
        /// Every board record is filled with empty defaults so that ListAllParameter and ToString
        /// meet no null records.
        /// </summary>
        public DeviceParameter()
		{
			this.Equip = new Equipment();
			this.FWMain 	= new HWFW();
			this.HWMain = new HWFW();
			this.HWTR = new HWFW();
			this.FWTR = new HWFW();
            this.HWTrafo = new HWFW();
			this.HWMUX = new BoardMUX();
			this.HWPS = new HWFW(); 
			Options = new DCOptionGroup { { "OVP", 2 }, { "ICL", 3 }, { "ESC", 4 } };
			this.Parameter = new Parameters();
            mAtosDevice = new mATOS();
        }



		#endregion

		#region Display

		/// <summary>
		/// The caption is padded to 8 characters, then the values are formatted with Fmt and the
		/// line is ended.
		/// </summary>
		public void AddLine(StringBuilder sb, string Cap, string Fmt, params object[]  Vals)
        {
			sb.Append(Cap.PadRight(8));
			sb.AppendFormat(Fmt, Vals);
			sb.AppendLine();
		}
		/// <summary>
		/// Each record is shown through its ToString override; the MUX line also appends the board
		/// Type.
		/// </summary>
		public void ListAllParameter(StringBuilder sb)
        {
			this.AddLine(sb, "Hardware", "");
			this.AddLine(sb, " mATOS:", "{0}", this.Equip);
			this.AddLine(sb, " S/N: ", "{0}", this.Equip.StrSN);

			this.AddLine(sb, " HW:", "{0}", this.HWMain);
			this.AddLine(sb, "    ", "{0}", this.HWTR);

			this.AddLine(sb, "", "{0},{1}",  this.HWMUX, this.HWMUX.Type);
			
			this.AddLine(sb, " FW:", "{0}", this.FWMain);
			this.AddLine(sb, "    ", "{0}", this.FWTR);
			this.AddLine(sb, " PS:", "{0}", this.HWPS);
			this.AddLine(sb, "    ", "{0}", this.HWTrafo);

			this.AddLine(sb, " Corr:", "");
		}

		/// <summary>
		/// Writes one line per CalibInfo entry, with the key left-aligned in 12 characters.
		/// </summary>
		public void AdjustmentInfo(StringBuilder sb)
        {
			sb.AppendLine("Adjustment:");
			foreach (var item in this.Parameter.CalibInfo)
			{
				sb.AppendFormat($" {item.Key,-12}, {item.Value}\r\n");
			}
			sb.AppendLine();
		}
		#endregion
	}
}
