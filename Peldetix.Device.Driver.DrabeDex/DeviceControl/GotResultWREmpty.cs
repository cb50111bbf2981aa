/*
 * A GotResultWR whose voltage, current and resistance values are NaN and flagged bClear, serving
 * as the empty marker result.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	public class GotResultWREmpty: GotResultWR
	{
		public GotResultWREmpty()
		{
			this.CH_1.U = Double.NaN;
			this.CH_1.I = Double.NaN;
			this.CHR_1.U = Double.NaN;
			this.CHR_1.I = Double.NaN;
			this.CHR_1.R = Double.NaN;

			this.CH_2.U = Double.NaN;
			this.CH_2.I = Double.NaN;
			this.CHR_2.U = Double.NaN;
			this.CHR_2.I = Double.NaN;
			this.CHR_2.R = Double.NaN;
			this.MeasFlgs.bClear = true;
		}
	}


}
