/*
 * Holds the static relay codes, winding setups and relay-combination tables used by the device
 * control, plus stability, timing and step settings named for demag, and a status-poll step.
 * Simple relay codes come first, then codes built from two earlier ones, and these feed tables
 * that pair slot indexes with a relay code and the empty X code. The en method takes the latest
 * status from MainStatusHandlerWR, tags it with the request's step, applies relay settings when
 * present and passes it to the request's callback.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;


using Peldetix.Device.Driver.Lib.DeviceControl;
using TRC = Peldetix.Device.TransformerTable.Transformer.RelaisCodeH;
using TRX = Peldetix.Device.TransformerTable.Transformer.RelaisCodeX;
using System.Diagnostics.CodeAnalysis;
using Peldetix.Device.Driver.DrabeDex.Devices;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	public partial class DeviceControlDev : IDisposable, IDeviceControl
	{
		public static Options Option = new Options(true);
		/// <summary>
		/// Static fields in one file initialise in textual order, so each part must stay above the
		/// combined code that takes it; declared below, the combined code would receive null.
		/// </summary>
		public static TRC H1_H0_S2_0 = new("H1-0/S2-0", "H1-H0");
		public static TRC H2_H0_S3_0 = new("H2-0/S3-0", "H2-H0");
		/// <summary>
		/// Built from the two codes just above; every later combined code follows this pattern with
		/// its parts declared before it.
		/// </summary>
		public static TRC H3_H0_S1_0 = new("H3-0/S1-0", "H3-H0", H1_H0_S2_0, H2_H0_S3_0);
		public static TRC H0_H1_S0_2 = new("H0-1/S0-2", "H0-H1");
		public static TRC H0_H2_S0_3 = new("H0-2/S0-3", "H0-H2");
		public static TRC H0_H3_S0_1 = new("H0-3/S0-1", "H0-H3", H0_H1_S0_2, H0_H2_S0_3);
		public static TRC H1_H0_S3_0 = new("H1-0/S3-0", "H1-H0");
		public static TRC H2_H0_S1_0 = new("H2-0/S1-0", "H2-H0");
		public static TRC H3_H0_S2_0 = new("H3-0/S2-0", "H3-H0", H1_H0_S3_0, H2_H0_S1_0);
		public static TRC H0_H1_S0_3 = new("H0-1/S0-3", "H0-H1");
		public static TRC H0_H2_S0_1 = new("H0-2/S0-1", "H0-H2");
		public static TRC H0_H3_S0_2 = new("H0-3/S0-2", "H0-H3", H0_H1_S0_3, H0_H2_S0_1);
		/// <summary>
		/// Part of no combined code; only Cal_HiZ_1212 uses it.
		/// </summary>
		public static TRC H1_H2_S1_2 = new("H1-2/S1-2", "H1-H2");
		public static TRC H1_H2_S3_2 = new("H1-2/S3-2", "H1-H2");
		public static TRC H2_H3_S1_3 = new("H2-3/S1-3", "H2-H3");
		public static TRC H1_H3_S1_2 = new("H1-3/S1-2", "H1-H3", H1_H2_S3_2, H2_H3_S1_3);
		public static TRC H1_H2_S1_3 = new("H1-2/S1-3", "H1-H2");
		public static TRC H2_H3_S2_1 = new("H2-3/S2-1", "H2-H3");
		public static TRC H1_H3_S2_3 = new("H1-3/S2-3", "H1-H3", H1_H2_S1_3, H2_H3_S2_1);
		public static TRC H2_H1_S3_1 = new("H2-1/S3-1", "H2-H1");
		public static TRC H3_H2_S1_2 = new("H3-2/S1-2", "H3-H2");
		public static TRC H3_H1_S3_2 = new("H3-1/S3-2", "H3-H1", H2_H1_S3_1, H3_H2_S1_2);
		public static TRC H2_H1_S2_3 = new("H2-1/S2-3", "H2-H1");
		public static TRC H3_H2_S3_1 = new("H3-2/S3-1", "H3-H2");
		public static TRC H3_H1_S2_1 = new("H3-1/S2-1", "H3-H1", H2_H1_S2_3, H3_H2_S3_1);
		public static strWinding Winding_T3 = new("T3", "T3", "", "", 4, null);
		public static strWinding Winding_T4 = new("T4", "T4", "", "", 4, null);
		/// <summary>
		/// The MagBal tables pair every H code with this one X code.
		/// </summary>
		public static TRX X___ = new("", "", true);
		/// <summary>
		/// Uses Winding_T3 for both sides, so it depends on that field being initialised above.
		/// </summary>
		static readonly strWindingCombi Tr3 = new(Winding_T3, Winding_T3, 3, new[] { VectorGroups.Ukn });
		static readonly strWindingCombi Tr4 = new(Winding_T4, Winding_T4, 3, new[] { VectorGroups.Ukn });
		/// <summary>
		/// Each MagBal table holds four entries at slot indexes 0, 1, 6 and 7, built with the same
		/// measTR2TR and eTR2VR members.
		/// </summary>
		public static TrafoCombinations MagBalD12 = new(Tr3, measTR2TR._1_000, eTR2VR._1_000, new RelaisCombination[]
		{
			new(0, H1_H2_S3_2, X___), new(1, H1_H2_S1_3, X___), new(6, H2_H1_S2_3, X___), new(7, H2_H1_S3_1, X___)
		});
		public static TrafoCombinations MagBalD13 = new(Tr3, measTR2TR._1_000, eTR2VR._1_000, new RelaisCombination[]
		{
			new(0, H1_H3_S1_2, X___), new(1, H1_H3_S2_3, X___), new(6, H3_H1_S2_1, X___), new(7, H3_H1_S3_2, X___)
		});
		/// <summary>
		/// Its entries at 6 and 7 match MagBalD13's; only slots 0 and 1 differ.
		/// </summary>
		public static TrafoCombinations MagBalY = new(Tr3, measTR2TR._1_000, eTR2VR._1_000, new RelaisCombination[]
		{
			new(0, H2_H3_S2_1, X___), new(1, H2_H3_S1_3, X___), new(6, H3_H1_S2_1, X___), new(7, H3_H1_S3_2, X___)
		});
		/// <summary>
		/// The only table built on Tr4, and the only one whose codes run through H0.
		/// </summary>
		public static TrafoCombinations MagBal4 = new(Tr4, measTR2TR._1_000, eTR2VR._1_000, new RelaisCombination[]
		{
			new(0, H1_H0_S2_0, X___), new(1, H1_H0_S3_0, X___), new(6, H0_H1_S0_2, X___), new(7, H0_H1_S0_3, X___)
		});
		static readonly RelaisCombination Cal_HiZ_1212 = new(0, H1_H2_S1_2, X___);
		/// <summary>
		/// Unlike the MagBal tables, it takes codes predefined on TRC and TRX, has entries at
		/// indexes 1 and 11, and adds eFlux and Kennzahlsuche arguments.
		/// </summary>
		public static TrafoCombinations Gen_Combi_TrafoGen = new(strWindingCombi.Combi_3P3p, measTR2TR._1_000, eTR2VR._1_000, new RelaisCombination[]
		{
			new(1, TRC.H1_H23, TRX.X1_X2),
			new(11, TRC.H1_H23, TRX.X1_X3)
		}, eFlux._1P_1P_1P, Kennzahlsuche.KZS_3P_3p);
		public static WRStabilityAssistant WRQual_Demag { get; } = new(0.01, 4, "1%/4s");
		public static WRMeasureTime DemagSingle = new WRMeasureSingle("demag", 4000, 100, 100, 0);
		/// <summary>
		/// These two steps differ only in the bool passed alongside the same first argument 1.
		/// </summary>
		public static WRDemagSteps.Step Ref_Cycle_Premag = WRDemagSteps.Step.CreateStep_Itest(1, true);
		public static WRDemagSteps.Step Ref_Cycle_Meas = WRDemagSteps.Step.CreateStep_Itest(1, false);

		/// <summary>
		/// Ignore is never read in this method. request is passed by ref, but only its step and
		/// ongotresult are read here.
		/// </summary>
		/// <summary>
		/// The step a status poll belongs to and the receiver of its result.
		/// </summary>
		struct bi
		{
			public mAtosGoStep step;
			public Action<GotResultWR> ongotresult;
		}

		/// <summary>
		/// Returns without calling back when MainStatusHandlerWR yields null, so the callback only
		/// receives a non-null result whose Phase holds the step's Step value.
		/// </summary>
		void en([Optional, DefaultParameterValue(false)] bool Ignore, ref bi request)
		{
			MainStatusHandlerWR(true, false, out var final);
			if (final is null) return;
			final.Phase = request.step.Step;

			// Runs after Phase is set and before the callback, so the receiver gets the result
			// with settings applied; skipped when RelSettings is null.
			RelSettings?.applySettings(final);

			request.ongotresult?.Invoke(final);
		}

		public static partial class MAtosFlgs
		{

			/// <summary>
			/// Reports msg through the instance from GetInstance as an ErrRespNotOk message, with
			/// an empty third argument.
			/// </summary>
			static void ResetFail(string msg)
			{
				GetInstance().SendInfo(Peldetix.Device.Driver.Lib.DeviceControl.DCMessage.ErrRespNotOk, msg, "");
			}
		}
	}
}
