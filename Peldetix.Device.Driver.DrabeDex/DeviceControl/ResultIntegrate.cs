namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	/// <summary>
	/// Ergebnisse der Integral Messung
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("PulseState={PulseState},IntUi_dt={IntUi_dt.ToString(\"F4\")},IntIi_dt={IntIi_dt.ToString(\"F4\")}, I_A={I_A.ToString(\"F4\")}, Ui_V={Ui_V.ToString(\"F4\") }")]
	public class ResultIntegrate
	{
		public string PulseState;
		/// <summary>
		/// Zeitintegral Spannung die am Prüfling anliegt.
		/// </summary>
		public double IntUi_dt;
		/// <summary>
		/// Zeitintgeral des Stroms der durch den Prpfling fließt .
		/// </summary>
		public double IntIi_dt;
		public double I_A;
		public double Ui_V;

	}
}
