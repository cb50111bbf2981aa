/*
 * Holds the list of frequencies, in hertz, for a sweep. The list can come from comma-separated
 * text, from any sequence of numbers, or from linear or logarithmic stepping between two end
 * points. ToString writes the list back as comma-separated invariant text with three decimals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class TRFrequencySweep : mATOSCommand
    {
        /// <summary>
        /// The sequence constructor replaces this list with a copy of its input.
        /// </summary>
        public List<double> Frequencies = new();

        public bool SweepDuringOn = true;

        public int SkipResultsFreqChange = 1;

        /// <summary>
        /// Entries that do not parse, after spaces and the Hz suffix are removed, are skipped. The
        /// Frequency parsing uses the invariant culture.
        /// </summary>
        public TRFrequencySweep(string frequencylist)
        {
            var frqs = frequencylist.Split(',');
            foreach (var f in frqs)
                if (double.TryParse(f.Replace(" ", "").Replace("Hz", "").Replace("HZ", ""), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v))
                    Frequencies.Add(v);
        }

        public TRFrequencySweep(IEnumerable<double> frequencylist)
        {
            Frequencies = frequencylist.ToList();
        }

        /// <summary>
        /// count is raised to at least 2. Linear mode uses a step of (end − start)/(count − 1): 10
        /// to 100 with count 4 gives 10, 40, 70, 100. Log mode multiplies by
        /// (end/start)^(1/(count−1)): 10 to 1000 with count 3 gives 10, 100, 1000. The value
        /// accumulates step by step, and each entry is rounded to 3 decimals. Any other step type
        /// leaves the list empty.
        /// </summary>
        public TRFrequencySweep(StepType steppingType, double startfreq, double endfreq, double count)
        {
            count = Math.Max(count, 2);
            if (steppingType == StepType.Lin)
            {
                var f = startfreq;
                var fInc = (endfreq - startfreq) / (count - 1);
                for (int i = 0; i < count; i++)
                {
                    Frequencies.Add(Math.Round(f, 3));
                    f += fInc;
                }
            }
            else if (steppingType == StepType.Log)
            {
                double ratio = Math.Exp(Math.Log(endfreq / startfreq) / (count - 1));
                var f = startfreq;
                for (int i = 0; i < count; i++)
                {
                    Frequencies.Add(Math.Round(f, 3));
                    f *= ratio;
                }
            }
        }

        /// <summary>
        /// The output format matches what the string constructor reads back.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new();
            sb.Append(string.Join(",", Frequencies.Select(f => f.ToString("F3", CultureInfo.InvariantCulture))));
            return sb.ToString();
        }

        public enum StepType
        {
            Log,
            Lin
        }
    }
}
