/*
 * Holds the relay-pairing tables used to detect a transformer's vector-group number from measured
 * ratios, together with the logic that picks the number. Kennzahlsuche bundles one table with a
 * search mode, a code and a flux pattern, and predefined instances cover the winding combinations.
 * KennzahlTestSet creates one KennzahlTest per table entry, and the caller then fills in each
 * Ratio from a measurement. DetectKennzahl then chooses an entry by smallest or largest absolute
 * ratio, or by position, and applies a six-step shift when the sign calls for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Peldetix.Device.TransformerTable.Transformer.Kennzahlsuche;

namespace Peldetix.Device.TransformerTable.Transformer
{
	public class Kennzahlsuche
	{
		/// <summary>
		/// Selects the decision rule in KennzahlTestSet.DetectKennzahl; TRex is not handled there
		/// and throws.
		/// </summary>
		public enum eSuche
		{
			MinRatio,
			MaxRatioSignNext,
			SignOnly,
			TRex
		}

		public RelaisCombination[] RCTab = null;

		public eSuche SuchTyp;

		public int Code;

		public eFlux Flux;

		/// <summary>
		/// Pairings per winding combination. Within a table the numbers differ by four (0, 8, 4 or
		/// 1, 5, 9), so a sign-corrected result adds six to one of them.
		/// </summary>
		public static RelaisCombination[] KZS_RC_YN_yn = new RelaisCombination[]
		{
			new RelaisCombination(0, RelaisCodeH.H1_H23, RelaisCodeX.X1_X0, false, false),
			new RelaisCombination(8, RelaisCodeH.H1_H23, RelaisCodeX.X2_X0, false, false),
			new RelaisCombination(4, RelaisCodeH.H1_H23, RelaisCodeX.X3_X0, false, false)
		};

		public static RelaisCombination[] KZS_RC_Y__y_ = new RelaisCombination[]
		{
			new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2Op, false, false),
			new RelaisCombination(8, RelaisCodeH.H1_H2, RelaisCodeX.X2_X3Op, false, false),
			new RelaisCombination(4, RelaisCodeH.H1_H2, RelaisCodeX.X3_X1Op, false, false)
		};

		public static RelaisCombination[] KZS_RC_D__yn = new RelaisCombination[]
		{
			new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X0, false, false),
			new RelaisCombination(5, RelaisCodeH.H1_H3, RelaisCodeX.X3_X0, false, false),
			new RelaisCombination(9, RelaisCodeH.H1_H3, RelaisCodeX.X2_X0, false, false)
		};

		public static RelaisCombination[] KZS_RC_D__y_ = new RelaisCombination[]
		{
			new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.X1_X2, false, false),
			new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.X3_X1, false, false),
			new RelaisCombination(9, RelaisCodeH.H1_H23, RelaisCodeX.X2_X3, false, false)
		};

		public static RelaisCombination[] KZS_RC_D__d_ = new RelaisCombination[]
		{
			new RelaisCombination(0, RelaisCodeH.H1_H3, RelaisCodeX.X1_X3, false, false),
			new RelaisCombination(4, RelaisCodeH.H1_H3, RelaisCodeX.X3_X2, false, false),
			new RelaisCombination(8, RelaisCodeH.H1_H3, RelaisCodeX.X2_X1, false, false)
		};

		public static RelaisCombination[] KZS_RC_YN_d_ = new RelaisCombination[]
		{
			new RelaisCombination(1, RelaisCodeH.H1_H0, RelaisCodeX.X1_X2, false, false),
			new RelaisCombination(5, RelaisCodeH.H1_H0, RelaisCodeX.X3_X1, false, false),
			new RelaisCombination(9, RelaisCodeH.H1_H0, RelaisCodeX.X2_X3, false, false)
		};

		public static RelaisCombination[] KZS_RC_Y__d_ = new RelaisCombination[]
		{
			new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.X1_X2, false, false),
			new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.X3_X1, false, false),
			new RelaisCombination(9, RelaisCodeH.H1_H23, RelaisCodeX.X2_X3, false, false)
		};

		public static RelaisCombination[] KZS_RC_S__s_ = new RelaisCombination[]
		{
			new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2, false, false)
		};

		public static RelaisCombination[] KZS_RC_D__z_ = new RelaisCombination[]
		{
			new RelaisCombination(0, RelaisCodeH.H1_H23, RelaisCodeX.X1_X23, false, false),
			new RelaisCombination(4, RelaisCodeH.H1_H23, RelaisCodeX.X3_X12, false, false),
			new RelaisCombination(8, RelaisCodeH.H1_H23, RelaisCodeX.X2_X31, false, false)
		};

		public static RelaisCombination[] KZS_RC_Y__z_ = new RelaisCombination[]
		{
			new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.X1_X2, false, false),
			new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.X3_X1, false, false),
			new RelaisCombination(9, RelaisCodeH.H1_H23, RelaisCodeX.X2_X3, false, false)
		};

		public static RelaisCombination[] KZS_RC_Z__yn = new RelaisCombination[]
		{
			new RelaisCombination(1, RelaisCodeH.H1_H2, RelaisCodeX.X0_X2, false, false),
			new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X0_X1, false, false),
			new RelaisCombination(9, RelaisCodeH.H1_H2, RelaisCodeX.X0_X3, false, false)
		};

		/// <summary>
		/// Used with MaxRatioSignNext, so entry order matters here: the entry after the strongest
		/// one, wrapping to the first, decides the sign.
		/// </summary>
		public static RelaisCombination[] KZS_RC_Z__y_ = new RelaisCombination[]
		{
			new RelaisCombination(1, RelaisCodeH.H1_H2, RelaisCodeX.X3_X1, false, false),
			new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X2_X3, false, false),
			new RelaisCombination(9, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2, false, false)
		};

		public static RelaisCombination[] KZS_RC_Z__d_ = new RelaisCombination[]
		{
			new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2, false, false),
			new RelaisCombination(4, RelaisCodeH.H1_H2, RelaisCodeX.X3_X1, false, false),
			new RelaisCombination(8, RelaisCodeH.H1_H2, RelaisCodeX.X2_X3, false, false)
		};

		public static RelaisCombination[] KZS_RC_3P_3p = new RelaisCombination[]
		{
			new RelaisCombination(0, RelaisCodeH.H1_H0, RelaisCodeX.X1_X3Op, false, false)
		};

		/// <summary>
		/// Static fields initialize in textual order, so each instance must be declared after the
		/// array it takes. Otherwise RCTab would capture null, which CheckTable detects for this
		/// first instance.
		/// </summary>
		public static Kennzahlsuche KZS_YN_yn = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_YN_yn, 100, eFlux._1P_0M5_0M5_);

		public static Kennzahlsuche KZS_Y__y_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_Y__y_, 101, eFlux._1P_0M5_0M5_);

		public static Kennzahlsuche KZS_D__yn = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_D__yn, 102, eFlux._1P_x_x);

		public static Kennzahlsuche KZS_D__y_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_D__y_, 103, eFlux._1P_1M_0);

		public static Kennzahlsuche KZS_D__d_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_D__d_, 104, eFlux._1P_0M5_0M5_);

		public static Kennzahlsuche KZS_YN_d_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_YN_d_, 105, eFlux._1P_x_x);

		public static Kennzahlsuche KZS_Y__d_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_Y__d_, 106, eFlux._1P_0M5_0M5_);

		public static Kennzahlsuche KZS_S__s_ = new Kennzahlsuche(eSuche.SignOnly, KZS_RC_S__s_, 107, eFlux._1P_1M);

		public static Kennzahlsuche KZS_D__z_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_D__z_, 109, eFlux._1P_1M_0);

		public static Kennzahlsuche KZS_Y__z_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_Y__z_, 110, eFlux._1P_1M_0);

		public static Kennzahlsuche KZS_Z__yn = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_Z__yn, 111, eFlux._1P_0M5_0M5_);

		public static Kennzahlsuche KZS_Z__y_ = new Kennzahlsuche(eSuche.MaxRatioSignNext, KZS_RC_Z__y_, 111, eFlux._1P_0M5_0M5_);

		public static Kennzahlsuche KZS_Z__d_ = new Kennzahlsuche(eSuche.MinRatio, KZS_RC_Z__d_, 112, eFlux._1P_0M5_0M5_);

		/// <summary>
		/// TRex mode is listed here, but DetectKennzahl throws NotImplementedException for it.
		/// </summary>
		public static Kennzahlsuche KZS_3P_3p = new Kennzahlsuche(eSuche.TRex, KZS_RC_3P_3p, 113, eFlux._1P_1P_1P);

		public Kennzahlsuche(eSuche _suchtyp, RelaisCombination[] rctab, int cd, eFlux _flux)
		{
			RCTab = rctab;
			SuchTyp = _suchtyp;
			Code = cd;
			Flux = _flux;
		}

		public override string ToString()
		{
			return RCTab.ToString();
		}

		public static void CheckTable()
		{
			// Checks only the first instance as a probe that the declaration order above still
			// holds.
			if (KZS_YN_yn.RCTab == null)
			{
				throw new Exception("RCTab ist null, refactoring ??");
			}
		}
	}
	public class KennzahlTestSet
	{
		public List<KennzahlTest> Kennzahlen;

		public Kennzahlsuche kzs = null;

		/// <summary>
		/// A null kzs leaves Kennzahlen empty and kzs null, and DetectKennzahl then throws on
		/// kzs.SuchTyp.
		/// </summary>
		public KennzahlTestSet(Kennzahlsuche kzs)
		{
			Kennzahlen = new List<KennzahlTest>();
			if (kzs != null)
			{
				this.kzs = kzs;
				RelaisCombination[] rCTab = kzs.RCTab;
				foreach (RelaisCombination relaisCombination in rCTab)
				{
					Kennzahlen.Add(new KennzahlTest(relaisCombination));
				}
			}
		}

		/// <summary>
		/// Every Ratio must be filled in first. They start at 0.0, and with all zeros MinRatio
		/// picks the first entry, since OrderBy is stable.
		/// </summary>
		public VectorGroups DetectKennzahl()
		{
			KennzahlTest kennzahlTest;
			switch (kzs.SuchTyp)
			{
			case eSuche.MinRatio:
				kennzahlTest = FindMinRatio();
				break;
			case eSuche.MaxRatioSignNext:
			{
				kennzahlTest = FindMaxRatio();
				// Index of the next entry, wrapping from the last to the first. Example with
				// entries 1, 5, 9: if 9 has the largest |Ratio|, entry 1 is checked. A negative
				// ratio there keeps 9; otherwise the result is 9 shifted by six.
				int index = (Kennzahlen.IndexOf(kennzahlTest) + 1) % Kennzahlen.Count();
				if (Kennzahlen.ElementAt(index).Ratio < 0.0)
				{
					return kennzahlTest.Kennzahl;
				}
				return kennzahlTest.Kennzahl.IncBy(6u);
			}
			case eSuche.SignOnly:
				// For single-entry tables only the sign of the first ratio matters.
				kennzahlTest = Kennzahlen[0];
				break;
			default:
				throw new NotImplementedException("Trex not supported");
			}
			return kennzahlTest.KennzahlCorr;
		}

		public KennzahlTest FindMinRatio()
		{
			// Ties go to the earliest entry because OrderBy is stable; an empty list gives null.
			return Kennzahlen.OrderBy((KennzahlTest r) => r.RatioAbs).FirstOrDefault();
		}

		public KennzahlTest FindMaxRatio()
		{
			// Ties go to the latest entry, for the same stability reason.
			return Kennzahlen.OrderBy((KennzahlTest r) => r.RatioAbs).LastOrDefault();
		}

		/// <summary>
		/// Ratios in table order, separated by ';', each formatted with Fmask.
		/// </summary>
		public string ListAllRatio(string Fmask)
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (KennzahlTest kennzahlTest in Kennzahlen)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(";");
				}
				stringBuilder.Append(kennzahlTest.Ratio.ToString(Fmask));
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Produces "(numbers);(ratios)", with the ratios at four decimals and in the same order as
		/// the numbers.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("(");
			for (int i = 0; i < Kennzahlen.Count; i++)
			{
				if (i != 0)
				{
					stringBuilder.Append(",");
				}
				stringBuilder.Append($"{Kennzahlen[i].Kennzahl}");
			}
			stringBuilder.Append(");(");
			for (int j = 0; j < Kennzahlen.Count; j++)
			{
				if (j != 0)
				{
					stringBuilder.Append(",");
				}
				stringBuilder.Append($"{Kennzahlen[j].Ratio:F4}");
			}
			stringBuilder.Append(")");
			return stringBuilder.ToString();
		}
	}
	/// <summary>
	/// One candidate pairing and the ratio measured for it; Angle and Itest are not read by the
	/// code here.
	/// </summary>
	public class KennzahlTest
	{
		public RelaisCombination rc;

		public VectorGroups Kennzahl;

		public double Ratio;

		public double RatioAbs => Math.Abs(Ratio);

		public bool NegSign => Ratio < 0.0;

		public double Angle;

		public double Itest;

		public KennzahlTest(RelaisCombination _rc)
		{
			rc = _rc;
			Kennzahl = _rc.Kennz;
			Ratio = 0.0;
			Itest = 0.0;
		}

		/// <summary>
		/// A negative ratio shifts the number by six; zero or a positive ratio keeps it.
		/// </summary>
		public VectorGroups KennzahlCorr
		{
			get
			{
				VectorGroups kennzahl = Kennzahl;
				if (NegSign)
				{
					return kennzahl.IncBy(6u);
				}
				return kennzahl;
			}
		}

		public override string ToString()
		{
			// Invariant culture keeps '.' as the decimal separator whatever the current locale is.
			return $" {rc},{Ratio.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
		}
	}
}
