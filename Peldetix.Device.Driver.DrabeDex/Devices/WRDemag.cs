/*
 * Describes a demagnetization run as data. WRDemag combines a start current, a step sequence and a
 * phase mode, and ExecCommand sends nothing because it returns cRYI_None. WRDemagSteps holds
 * relative step values, each created as an integral-U·dt pulse, which CalcI or Calc_IntUdt scale
 * by a 100 % reference; it also carries flags for a final step and adaptive handling. WRDemagMode
 * supplies the phase letters that GetPhase cycles through. The predefined instances and the All
 * arrays feed selection lists.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRDemag : mATOSCommand
    {
        private static readonly double[] Currents =
            { 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 7.5, 10, 15, 20, 25, 30 };

        /// <summary>
        /// Start currents built from the Currents table, from 0.05 to 30.
        /// </summary>
        public static WRPSTestCurrent[] AllDemagCurrents = WRPSTestCurrent.GetArray('A', Currents);

        public WRDemagSteps Steps { get; }

        public WRDemagMode Mode { get; }

        public WRPSTestCurrent StartCurrent;

        public WRDemag(string Caption, WRPSTestCurrent current,
            WRDemagSteps steps, WRDemagMode mode) : base(Caption)
        {
            Steps = steps;
            Mode = mode;
            StartCurrent = current;
        }

        /// <summary>
        /// Sends nothing; these objects only carry settings for the run.
        /// </summary>
        public override RYI_Responds ExecCommand()
        {
            return RYI_Responds.cRYI_None;
        }

        public override string ToString()
        {
            return $"{Caption} {StartCurrent:F2} {Mode} {Steps}";
        }
    }


    [DebuggerDisplay("{Caption},{AllSteps}")]
    public class WRDemagSteps : mATOSCommand
    {
        /// <summary>
        /// Counts the listed steps plus two, and one more when DoFinalStep is set; e.g. CoarseU has
        /// 8 values and a final step, giving 11, while C2 gives 2.
        /// </summary>
        public int TotalStepCount => AllSteps.Count + 2 + (DoFinalStep ? 1 : 0);

        /// <summary>
        /// Clamped to at least 1 by the constructor.
        /// </summary>
        public double EstimatedDemagTime;

        public bool DoFinalStep;

        public bool DoAdaptive_0B;

        public enum PulseType
        {
            None = 0,
            Udt = 1,
            Ix = 2
        }

        /// <summary>
        /// Value is a fraction of a 100 % reference, read as a current or as integral U·dt
        /// depending on PulseType.
        /// </summary>
        [DebuggerDisplay("Value={Value.ToString(\"F3\")},{PulseType}")]
        public struct Step
        {
            public double Value;

            public char Phase;

            public bool bMeasure_Rdc;

            public PulseType PulseType;

            /// <summary>
            /// Rdc measurement is off unless requested.
            /// </summary>
            public static Step CreateStep_Itest(double value, bool Measure_Rdc = false)
            {
                return new Step()
                {
                    Value = value,
                    Phase = 'B',
                    bMeasure_Rdc = Measure_Rdc,
                    PulseType = PulseType.None
                };
            }

            public static Step CreateStep_IntUdt_Pulse(double value)
            {
                return new Step
                {
                    Value = value,
                    Phase = 'B',
                    bMeasure_Rdc = false,
                    PulseType = PulseType.Udt
                };
            }

            public static Step CreateStep_It_Pulse(double value)
            {
                return new Step
                {
                    Value = value,
                    Phase = 'B',
                    bMeasure_Rdc = false,
                    PulseType = PulseType.Ix
                };
            }

            /// <summary>
            /// Example: with I100 of 10 A, a step value of 0.49 gives 4.9 A.
            /// </summary>
            public double CalcI(double I100)
            {
                return I100 * Value;
            }

            public double Calc_IntUdt(double IntUdt_100)
            {
                return IntUdt_100 * Value;
            }
        }

        public List<Step> AllSteps { get; } = new();

        public WRDemagSteps(string Caption, double estimatedDemagTime, double[] values)
            : base(Caption)
        {
            // An estimate below 1, such as C2's 0, is raised to 1.
            EstimatedDemagTime = Math.Max(1, estimatedDemagTime);

            foreach (double value in values)
            {

                // Every value becomes a U·dt pulse on phase B; the other step factories are not
                // used here.
                AllSteps.Add(Step.CreateStep_IntUdt_Pulse(value));

            }
        }

        public override RYI_Responds ExecCommand()
        {
            return RYI_Responds.cRYI_None;
        }

        public override string ToString()
        {
            return Caption;
        }



        /// <summary>
        /// An empty sequence, so only the two fixed steps count.
        /// </summary>
        public static WRDemagSteps C2 = new("No", 0, Array.Empty<double>());

        public static WRDemagSteps CoarseU = new("Coarse (5%)", 3,
            new[] { 1, 0.72, 0.44, 0.317, 0.194, 0.139, 0.085, 0.061 })
        { DoFinalStep = true };

        public static WRDemagSteps Fine70A = new("70% Adpt (4%)", 3,
            new[] { 0.7d, 0.49, 0.24, 0.118, 0.04 })
        { DoAdaptive_0B = true, DoFinalStep = true };


        public static WRDemagSteps Fine80A = new("80% Adpt (3%)", 4,
            new[] { 0.8, 0.64, 0.41, 0.262, 0.134, 0.069, 0.028 })
        { DoAdaptive_0B = true, DoFinalStep = true };


        public static WRDemagSteps Fine85A = new("85% Adpt (2%)", 4,
            new[] { 0.85d, 0.723, 0.522, 0.377, 0.232, 0.142, 0.074, 0.039, 0.017 })
        { DoAdaptive_0B = true, DoFinalStep = true };


        public static WRDemagSteps Fine90A = new("90% Adpt (1%)", 4,
            new[] { 0.9d, 0.81, 0.656, 0.531, 0.387, 0.282, 0.185, 0.122, 0.072, 0.042, 0.023, 0.012 })
        { DoAdaptive_0B = true, DoFinalStep = true };

        public static WRDemagSteps Fine95A = new("95% Adpt (1%)", 5,
            new[] { 0.945d, 0.893, 0.797, 0.712, 0.601, 0.507, 0.404, 0.323, 0.243, 0.183, 0.13, 0.093, 0.063, 0.042, 0.027, 0.017, 0.01 })
        { DoAdaptive_0B = true, DoFinalStep = true };


        /// <summary>
        /// CoarseU is not in this array, so lists built from All do not offer it.
        /// </summary>
        public static WRDemagSteps[] All = { C2, Fine70A, Fine80A, Fine85A, Fine90A, Fine95A };
    }



    public class WRDemagMode : mATOSCommand
    {
        /// <summary> B A C </summary>
        public string Phase;

        public DemagMode Mode { get; }

        /// <summary> Skip Cylce 1 and 2 to start at first total pulse </summary>
        public bool Skip_Cycle_12 { get; set; }


        /// <summary>
        /// Private constructor, so only the static instances below exist.
        /// </summary>
        private WRDemagMode(string Caption, DemagMode mode) : base(Caption)
        {
            Mode = mode;
        }


        public static WRDemagMode PrimFlux_B = new("PrimFlux B", DemagMode.PrimFlux) { Phase = "B" };

        public static WRDemagMode PrimFlux_A = new("PrimFlux A", DemagMode.PrimFlux) { Phase = "A" };

        public static WRDemagMode PrimFlux_C = new("PrimFlux C", DemagMode.PrimFlux) { Phase = "C" };

        public static WRDemagMode[] All = { PrimFlux_B, PrimFlux_A, PrimFlux_C };



        public char GetPhase(int Cylcle = 1)
        {
            // The index is the cycle number modulo the length of Phase: a one-letter phase returns
            // that letter for every cycle, while "BAC" gives 'A' for cycle 1 and 'B' for cycle 3.
            // Phase must be set and not empty.
            return Phase[Cylcle % Phase.Length];
        }
    }
}
