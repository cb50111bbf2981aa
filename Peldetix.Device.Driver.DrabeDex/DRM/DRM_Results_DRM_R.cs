/*
 * Splits one sampled trace into five phases, with tick 0 at the trigger and idxPre samples before
 * it, and averages the value over each phase. The constructor sets the outer bounds from the trace
 * length and runs AnalylzeData. AnalylzeData places the four phase boundaries with level
 * thresholds taken from preliminary window averages. ReAnalylzeData later recomputes the averages
 * from the stored boundaries without searching again.
 */
namespace Peldetix.Device.Driver.DrabeDex.DRM
{
	public class DRM_Results_DRM_R
	{
		public double Rw1;
		public double Rw1t1;        // Rw12_20 actual
		public double Rw12t12;        // Rw12_50 - mean Values 
		public double Rw2t2;        // Rw12_80 actual 
		public double Rw2;        // actual

		/// <summary>
		/// Each middle phase is given relative to its neighbouring baseline; for example Rw12t12 =
		/// 30, Rw1 = 10 and Rw2 = 12 give Rt12 = 30 - 11 = 19.
		/// </summary>
		public double Rt1 { get { return Rw1t1 - Rw1; } }
		public double Rt2 { get { return Rw2t2 - Rw2; } }
		public double Rt12 { get { return Rw12t12 - (Rw1 + Rw2) * 0.5; } }

		public DRM_TickRange Rng_Rw1 { get { return new DRM_TickRange(Trg_pre, Trg_Rw1_RT1); } }
		public DRM_TickRange Rng_T1 { get { return new DRM_TickRange(Trg_Rw1_RT1, Trg_RT1_RT12); } }
		public DRM_TickRange Rng_T12 { get { return new DRM_TickRange(Trg_RT1_RT12, Trg_RT12_RT2); } }
		public DRM_TickRange Rng_T2 { get { return new DRM_TickRange(Trg_RT12_RT2, Trg_RT2_Rw2); } }
		public DRM_TickRange Rng_Rw2 { get { return new DRM_TickRange(Trg_RT2_Rw2, Trg_end); } }

		public DRM_Tick tMask = new DRM_Tick(0.002);
		public DRM_Tick tMeas = new DRM_Tick(0.005);

		public DRM_Tick Trg_pre;
		public DRM_Tick Trg_end;
		public DRM_Tick Trg_Rw1_RT1 = new DRM_Tick(0);
		public DRM_Tick Trg_RT1_RT12;
		public DRM_Tick Trg_RT12_RT2;
		public DRM_Tick Trg_RT2_Rw2;

		public DRM_Results_DRM_R(DRM_Results_Trace traceDRM_R)
		{
			Trg_pre = new DRM_Tick(-traceDRM_R.idxPre);
			Trg_end = new DRM_Tick(traceDRM_R.Values.Length - traceDRM_R.idxPre);
			// Serves as the Rw2 boundary when the backward search in AnalylzeData finds no sample
			// above its level.
			Trg_RT2_Rw2 = new DRM_Tick(traceDRM_R.Values.Length - traceDRM_R.idxPre);

			AnalylzeData(traceDRM_R);
		}


		public void AnalylzeData(DRM_Results_Trace traceDRM_R)
		{
			// Calculate Average Rw1
			DRM_TickRange Rng_Rw1_as = new DRM_TickRange(-(new DRM_Tick(traceDRM_R.idxPre) - tMask).Tick,
									-tMask.Tick);
			Rw1 = traceDRM_R.AvgValue(Rng_Rw1_as, 0);

			DRM_TickRange Rng_20 = new DRM_TickRange(tMask, tMask + tMeas);
			Rw1t1 = traceDRM_R.AvgValue(Rng_20, 0);
			// Midpoint between the baseline and the first phase, e.g. Rw1 = 10 and Rw1t1 = 20 give
			// 15.
			double TriggerLevelDRM = 0.5 * (Rw1 + Rw1t1);

			// search for trigger Rw2
			for (int i = traceDRM_R.Values.Length - traceDRM_R.idxPre - 1; i >= 0; i--)
			{
				float v = traceDRM_R.GetValue(i);
				if (v > TriggerLevelDRM)
				{
					Trg_RT2_Rw2 = new DRM_Tick(i);
					break;
				}
			}
			// The search runs backwards from the last sample, so this is the last sample above the
			// level, and the two searches below are bounded by it.
			int TrgIdxRw2 = Trg_RT2_Rw2.Tick;

			// Calc Rw2
			DRM_TickRange Rng_80 = new DRM_TickRange(Trg_RT2_Rw2 - tMeas, Trg_RT2_Rw2 - tMask);
			Rw2t2 = traceDRM_R.AvgValue(Rng_80, 0);

			// Lies a quarter of the first step below Rw2t2, e.g. 18 - 0.25 * (20 - 10) = 15.5.
			double TriggerLevelRt = Rw2t2 - 0.25 * (Rw1t1 - Rw1);
			// search for RT12->RT2 Transition
			for (int i = TrgIdxRw2 - tMask.Tick; i >= 0; i--)
			{
				// Walking back from tMask before the Rw2 boundary, the first sample below the
				// level marks the RT12->RT2 boundary; if none qualifies, the tick keeps its
				// previous value.
				float v = traceDRM_R.GetValue(i);
				if (v < TriggerLevelRt)
				{
					Trg_RT12_RT2 = new DRM_Tick(i);
					break;
				}
			}

			// search for Rw1->RT1 Transition
			for (int i = tMask.Tick; i < TrgIdxRw2; i++)
			{
				// Walking forward from tMask, the first sample below the level before the Rw2
				// boundary marks the RT1->RT12 boundary.
				float v = traceDRM_R.GetValue(i);
				if (v < TriggerLevelRt)
				{
					Trg_RT1_RT12 = new DRM_Tick(i);
					break;
				}
			}

			// Once the boundaries are known, the window averages are replaced by averages over the
			// full phase ranges; Rw1 keeps its value from the masked pre-trigger window.
			Rw1t1 = traceDRM_R.AvgValue(Rng_T1, tMask);
			Rw12t12 = traceDRM_R.AvgValue(Rng_T12, tMask);
			Rw2t2 = traceDRM_R.AvgValue(Rng_T2, tMask);
			Rw2 = traceDRM_R.AvgValue(Rng_Rw2, tMask);
		}

		public void ReAnalylzeData(DRM_Results_Trace traceDRM_R)
		{
			// Unlike the first pass, Rw1 is averaged over Rng_Rw1, starting at Trg_pre.
			Rw1 = traceDRM_R.AvgValue(Rng_Rw1, tMask);
			Rw1t1 = traceDRM_R.AvgValue(Rng_T1, tMask);
			Rw12t12 = traceDRM_R.AvgValue(Rng_T12, tMask);
			Rw2t2 = traceDRM_R.AvgValue(Rng_T2, tMask);
			Rw2 = traceDRM_R.AvgValue(Rng_Rw2, tMask);

		}

		private DRM_TickRange CalcRange_20_80(DRM_Tick a, DRM_Tick b)
		{
			// Trims a fifth of the span from each end: a = 0 and b = 100 give tp = 20 and the
			// range 20..80.
			DRM_Tick tp = new DRM_Tick((b - a).Tick / 5);
			return new DRM_TickRange(a + tp, b - tp);
		}

		private DRM_TickRange CalcRange_tp(DRM_TickRange rng, DRM_Tick tp)
		{
			return new DRM_TickRange(rng.From + tp, rng.To - tp);
		}
	}
}
