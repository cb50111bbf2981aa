/*
 * Computes ratio correction factors and relative deviations for transformer configurations, and
 * writes a standard's transformer table as semicolon-separated or column-aligned text. The Calc_
 * methods chain: the nominal voltage ratio is corrected into a nominal turns ratio, which
 * Calc_Deviation compares with a measured value. The listing methods are lazy iterators, so
 * nothing runs until the result is enumerated. ListAllTrafo and ListAllTrafoFormated emit a
 * version header, then one line per combination from ListAllTrafoCombies, then one line per
 * combination, relay pairing and phase from ListAllFactors, whose winding-resistance columns come
 * from z.
 */
using Peldetix.Device.TransformerTable.MagneticBalance;
using Peldetix.Device.TransformerTable.Standard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Peldetix.Device.TransformerTable.Transformer
{
	public static class General
	{
		/// <summary>
		/// Precedence groups this as (tr * factor) ?? tr: with a null combi the lifted product is
		/// null and tr comes back unchanged, so the factor is in effect one.
		/// </summary>
		public static double Calc_TR_2_VR(TrafoCombinations combi, double tr, VectorGroups kennzahl, char ph)
		{
			return tr * combi?.Korr_TR_2_VR(kennzahl, ph) ?? tr;
		}

		public static double Calc_Nominal_VR(TrafoCombinations combi, double NominalPrimVoltage, double NominalSecVoltage, VectorGroups kennzahl, char ph)
		{
			// NominalSecVoltage is not checked: zero gives infinity (or NaN for 0/0), which
			// Calc_Deviation turns into NaN.
			double nominalVR = NominalPrimVoltage / NominalSecVoltage;
			return nominalVR * combi?.Korr_NominalRatio(kennzahl, ph) ?? nominalVR;
		}

		public static double Calc_Nominal_TR(TrafoCombinations combi, double NominalPrimVoltage, double NominalSecVoltage, VectorGroups kennzahl, char ph)
		{
			double nom_VR = Calc_Nominal_VR(combi, NominalPrimVoltage, NominalSecVoltage, kennzahl, ph);
			// Same null-combi fallback as above, applied on top of the already corrected voltage
			// ratio, so both correction factors multiply.
			return nom_VR * combi?.Korr_VR_2_TR(kennzahl, ph) ?? nom_VR;
		}

		public static double Calc_Deviation(TrafoCombinations combi, double measuredTR, double NominalPrimVoltage, double NominalSecVoltage, VectorGroups kennzahl, char ph)
		{
			try
			{
				double nominalTR = Calc_Nominal_TR(combi, NominalPrimVoltage, NominalSecVoltage, kennzahl, ph);
				// Relative error, e.g. measured 10.1 against nominal 10.0 gives 0.01; a zero
				// nominal gives infinity, which is reported as NaN below.
				double deviation = measuredTR / nominalTR - 1.0;
				if (double.IsInfinity(deviation) || double.IsNaN(deviation) || double.IsInfinity(nominalTR))
				{
					return double.NaN;
				}
				return deviation;
			}
			catch
			{
				// Any exception from the correction lookups is also reported as NaN instead of
				// being passed on.
				return double.NaN;
			}
		}

		public static IEnumerable<string> ListAllFactors(StandardBase std, bool onlyPhaseA)
		{
			// Column order must match the row built below; each WR group adds three columns (PN,
			// H, X), and ListAllTrafoFormated picks columns by index.
			yield return "Vectorgroup;Phase;TR_H;TR_X;PN-1;WR_H-1;WR_X-1;PN-2;WR_H-2;WR_X-2;PN-3;WR_H-3;WR_X-3;PN-4;WR_H-4;WR_X-4;PN-5;WR_H-5;WR_X-5;PN-hrt;H-hrt;X-hrt;SCI-H;SCU_X;measTR2TR;NomTR;TR2VR;IEC;MagBal;Remark";
			foreach (TrafoCombinations trafoCombie in std.TrafoTable)
			{
				if (trafoCombie.RelaisCombiTR == null)
				{
					continue;
				}
				RelaisCombination[] relaisCombiTR = trafoCombie.RelaisCombiTR;
				foreach (RelaisCombination relaisCombi in relaisCombiTR)
				{
					// Relay pairings without a primary code are skipped.
					if (relaisCombi.PrimSec.Prim == null)
					{
						continue;
					}
					foreach (char phase in trafoCombie.WindingCombi.ListAllPhases)
					{
						if (onlyPhaseA && phase != 'A')
						{
							continue;
						}
						string wr1 = z(trafoCombie.RelaisCombisWR[0], relaisCombi, phase);
						string remark = trafoCombie.RelaisCombisWR[0].Remark;
						// Missing WR configurations are filled with two separators, so every row
						// keeps the same column count.
						string wr2 = ";;";
						if (trafoCombie.RelaisCombisWR.Length > 1)
						{
							wr2 = z(trafoCombie.RelaisCombisWR[1], relaisCombi, phase);
							remark = remark + "/" + trafoCombie.RelaisCombisWR[1].Remark;
						}
						string wr3 = ";;";
						if (trafoCombie.RelaisCombisWR.Length > 2)
						{
							wr3 = z(trafoCombie.RelaisCombisWR[2], relaisCombi, phase);
							remark = remark + "/" + trafoCombie.RelaisCombisWR[2].Remark;
						}
						string wr4 = ";;";
						if (trafoCombie.RelaisCombisWR.Length > 3)
						{
							wr4 = z(trafoCombie.RelaisCombisWR[3], relaisCombi, phase);
							remark = remark + "/" + trafoCombie.RelaisCombisWR[3].Remark;
						}
						string wr5 = ";;";
						if (trafoCombie.RelaisCombisWR.Length > 4)
						{
							// Only five WR configurations get columns; '++' after the fifth one
							// marks that more exist.
							wr5 = z(trafoCombie.RelaisCombisWR[4], relaisCombi, phase) + ((trafoCombie.RelaisCombisWR.Length > 5) ? "++" : "");
							remark = remark + "/" + trafoCombie.RelaisCombisWR[4].Remark;
						}
						string hrt = ";;";
						TrafoCombinationsWR trafoCombinationsWR = TablesWR.FindTrafoCombinationHRT(trafoCombie.WindingCombi);
						if (trafoCombinationsWR != null)
						{
							hrt = z(trafoCombinationsWR, relaisCombi, phase);
						}
						string sci = ";";
						RelaisCombination relaisCombinationSCI = RelaisCombination.GetRelaisCombinationSCI(trafoCombie, relaisCombi.Kennz, measureHSide: true, relaisCombi.D13);
						if (relaisCombinationSCI != null)
						{
							sci = relaisCombinationSCI.PrimSec.Prim.Bez + ";" + relaisCombinationSCI.PrimSec.Sec.Value;
						}
						// TR_H and TR_X come from the phase's relay pair, whose text is split on
						// ':' into two columns. '*' after the phase marks D13. The factors are
						// evaluated with unit voltages and tr = 1, so they show the bare
						// correction.
						yield return $"{trafoCombie.WindingCombi}-{relaisCombi.Kennz};{phase}{(relaisCombi.D13 ? "*" : "")};{relaisCombi.PrimSec.Phase(phase).ToString().Replace(':', ';')};{wr1};{wr2};{wr3};{wr4};{wr5};{hrt};{sci};{trafoCombie.Korr_measTR_2_TR(relaisCombi.Kennz, phase):F3};{Calc_Nominal_TR(trafoCombie, 1.0, 1.0, relaisCombi.Kennz, phase):F3};{Calc_TR_2_VR(trafoCombie, 1.0, relaisCombi.Kennz, phase):F3};{(relaisCombi.IECStandard ? "*" : "")};{MagBalance.FindOptimalMagBalanceConfiguration(trafoCombie, relaisCombi.Kennz, relaisCombi.D13).ToString()};{remark}";
					}
				}
			}
		}

		public static IEnumerable<string> ListAllTrafoCombies(StandardBase std)
		{
			yield return "Trafo;Kennzahlen;?;KZS;Phases;Limbs;";
			foreach (TrafoCombinations trafoCombie in std.TrafoTable)
			{
				StringBuilder stringBuilder = new StringBuilder();
				if (trafoCombie.RelaisCombiTR != null)
				{
					RelaisCombination[] relaisCombiTR = trafoCombie.RelaisCombiTR;
					foreach (RelaisCombination relaisCombination in relaisCombiTR)
					{
						if (stringBuilder.Length != 0)
						{
							stringBuilder.Append(",");
						}
						stringBuilder.Append($"{relaisCombination.Kennz}");
					}
				}
				string phases = new string(trafoCombie.WindingCombi.ListAllPhases);
				// '?' flags a combination whose vector groups include Ukn; the KZS column is empty
				// when no search is assigned.
				yield return $"{trafoCombie.WindingCombi};{stringBuilder};{(trafoCombie.WindingCombi.VG.Contains(VectorGroups.Ukn) ? "?" : "")};{trafoCombie.KZS?.SuchTyp};{phases};{trafoCombie.WindingCombi.Limbs}";
			}
		}

		public static IEnumerable<string> ListAllTrafo(StandardBase std, bool onlyPhaseA)
		{
			yield return "TrafoTable " + Tables.VersionTable.ToString(3);
			yield return "";
			foreach (string combiLine in ListAllTrafoCombies(std))
			{
				yield return combiLine;
			}
			yield return "";
			yield return "";
			yield return "";
			foreach (string factorLine in ListAllFactors(std, onlyPhaseA))
			{
				yield return factorLine;
			}
		}

		public static IEnumerable<string> ListAllTrafoFormated(StandardBase std, bool onlyPhaseA)
		{
			yield return "TrafoTable " + std.NameKurz + "." + Tables.VersionTable.ToString(3);
			yield return "";
			foreach (string combiLine in ListAllTrafoCombies(std))
			{
				// Data lines have six fields, which fill placeholders 0 to 5.
				object[] columns = combiLine.Split(';').ToArray();
				yield return string.Format("{0,-6} {1,-18} {2,-3} {3,-20} {4,-10} {5,-10}", columns);
			}
			yield return "";
			yield return "";
			yield return "";
			foreach (string factorLine in ListAllFactors(std, onlyPhaseA))
			{
				string[] fields = factorLine.Split(';');
				// Shows only vector group, phase, TR_H, TR_X, the first three WR groups and field
				// 24, which is measTR2TR in the header order.
				string format = "{0,-12} {1,-10} {2,-10} {3,-10} {4,-10} {5,-10} {6,-10} {7,-10} {8,-10} {9,-10} {10,-10} {11,-10} {12,-10} {24,-10 }";
				object[] args = fields;
				yield return string.Format(format, args);
			}
		}

		/// <summary>
		/// Formats one WR configuration as "PN;H;X" for the given relay pairing and phase. PN gets
		/// '!' when Mag is set and '*' for D13. A null configuration, or no matching pairing, gives
		/// the ";;" placeholder.
		/// </summary>
		internal static string z(TrafoCombinationsWR c, RelaisCombination rc, char Ph)
		{
			if (c == null)
			{
				return ";;";
			}
			RelaisCodeCombi relaisCodeCombi = RelaisCombination.GetRelaisCombinationWR(c, rc.Kennz, rc.D13)?.PrimSec.Phase(Ph);
			if (relaisCodeCombi == null)
			{
				return ";;";
			}
			string primBez = relaisCodeCombi.Prim.Bez;
			string secBez = relaisCodeCombi.Sec.Bez;
			// A leading apostrophe makes spreadsheet programs keep a name that starts with '-' as
			// text.
			if (primBez.StartsWith("-"))
			{
				primBez = "'" + primBez;
			}
			if (secBez.StartsWith("-"))
			{
				secBez = "'" + secBez;
			}
			string bezPair = primBez + ";" + secBez;
			return $"{c.PN}{((c.Mag != default) ? "!" : "")}{(rc.D13 ? "*" : "")};{bezPair}";
		}
	}
}
