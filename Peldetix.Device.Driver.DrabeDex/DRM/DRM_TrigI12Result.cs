namespace Peldetix.Device.Driver.DrabeDex.DRM
{
	public class DRM_TrigI12Result
	{
		/// <summary>
		///  Time between HL and LH trigger
		/// </summary>
		public DRM_Tick Length { get => TickAtTriggerLH - TickAtTriggerHL; }

		public DRM_Tick TickAtCorner;
		public DRM_Tick TickAtTriggerHL;
		public DRM_Tick TickAtMinimum;
		public DRM_Tick TickAtTriggerLH;
		public DRM_Tick TickAtMaxSlope;
		public float ULevel100;
		public float UScaling;
		public float IScaling;
		public float LevelMinimum;
		/// <summary>
		/// Maximal slope of U at minimum, used for U delay time calculation
		/// Delay time = [Corner, tmaxslope] - LevelMinimum / MaxSlope 
		/// </summary>
		public float MaxSlope;
		/// <summary>
		/// ILevel100 starts as NaN, so this stays NaN until ILevel100 is set.
		/// </summary>
		public float MaxSlopeRel { get => MaxSlope / ILevel100; }


		public static string FormatHeFormatCSVHeaderader()
		{
			return "Corner;TrigHL;Min;TrigLH;LevMin;Slope=";
		}

		public string FormatCSVLine()
		{
			// LevelMinimum goes out unscaled as a percentage, unlike ToString, which divides it by
			// ILevel100 first.
			return $"{TickAtCorner.msec:F1};{TickAtTriggerHL.msec:F1};{TickAtMinimum.msec:F1};{TickAtTriggerLH.msec:F1};{LevelMinimum:P1};{MaxSlope:F3}";
		}

		public override string ToString()
		{
			return $"Trig,Corner={TickAtCorner.msec:F1}, TrigHL={TickAtTriggerHL.msec:F1}, Min={TickAtMinimum.msec:F1}, TrigLH={TickAtTriggerLH.msec:F1}, LevMin={LevelMinimum / ILevel100:P1}, Slope={MaxSlope:F3}, ILvl100={ILevel100:F0}";
		}

		public float ILevel100 = float.NaN;
	}

}
