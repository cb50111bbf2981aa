/*
 * Holds the stateless calculations for magnetic balance results. Phase pairs are keyed as
 * "From.To" strings, and the same keys are used to read results back for the imbalance figure and
 * the table rows. A settings change counts as invalidating stored results only when the voltage or
 * frequency differs. The table shows one row per phase, and its columns are that phase combined
 * with A, B and C in turn.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    using Peldetix.Device.Driver.DrabeDex.Devices;
    using Peldetix.Device.Driver.DrabeDex.Format;
    using Peldetix.Measurement.DbModels;
    using Peldetix.MeasurementMethod.MagneticBalance.DbModels;
    using Peldetix.MeasurementMethod.MagneticBalance.Dtos;
    using Peldetix.Service.Models;
    using Peldetix.TestObject;
    using Peldetix.TestObject.DbModels;

    internal static class MbHelpers
    {
        public const MeasurementKind MagneticBalanceKind = MeasurementKind.MB;

        public const string Shortname = "MB";

        public const string AbbreviateResultsName = "mb";

        public static bool CheckLicense(ICollection<LicenseOption> validOptions)
        {
            // The method is available only when the valid options include `LicenseOption.OLTC`.
            return validOptions.Contains(LicenseOption.OLTC);
        }

        public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo)
        {
            // Each phase is injected and measured on every other phase: 3 phases give 6 pairs.
            return transformerMethodInfo.PhaseCount * (transformerMethodInfo.PhaseCount - 1);
        }

        public static int GetCompletedTestCount(MbResultsModel result)
        {
            // The diagonal entries ("B.B") are the reference cells stored with each measurement,
            // not tests of their own.
            return result.Results.Keys.Count(key => key.Length != 3 || key[0] != key[2]);
        }

        public static DateTimeOffset? GetLastResultTimestamp(MbResultsModel result)
        {
            return result.Results.Values.Max(x => x.Timestamp);
        }

        public static bool DoesNewSettingsInvalidateResults(MbMethodSettings oldSettings, MbMethodSettings newSettings)
        {
            // Any other difference between old and new settings leaves existing results valid.
            return !NumberHelpers.AreValuesEquals(oldSettings.Voltage, newSettings.Voltage)
                   || !NumberHelpers.AreValuesEquals(oldSettings.Frequency, newSettings.Frequency);
        }

        public static string CreatePhaseCombination(string phaseFrom, string phaseTo)
        {
            // Both inputs must be exactly one non-whitespace character; for example "A" and "C"
            // give the key "A.C".
            if(string.IsNullOrWhiteSpace(phaseFrom) || phaseFrom.Length != 1)
                throw new ArgumentException("Value cannot be null, whitespace or more than one character.", nameof(phaseFrom));

            if(string.IsNullOrWhiteSpace(phaseTo) || phaseTo.Length != 1)
                throw new ArgumentException("Value cannot be null, whitespace or more than one character.", nameof(phaseTo));

            return phaseFrom + '.' + phaseTo;
        }

        public static string[] CreatePhaseCombinations(string phaseFrom, TransformerModel transformer)
        {
            if(string.IsNullOrWhiteSpace(phaseFrom) || phaseFrom.Length != 1)
                throw new ArgumentException("Value cannot be null, whitespace or more than one character.", nameof(phaseFrom));
            // Pairs `phaseFrom` with every phase the transformer reports, including `phaseFrom`
            // itself.
            return transformer.GetAvailablePhases().Select(phaseTo => CreatePhaseCombination(phaseFrom, phaseTo)).ToArray();
        }

        public static double CalculateMagneticImbalance(MbResultsModel result)
        {
            // Returns |(ce − cf)/(ce + cf)|; for example 0.6 and 0.4 give 0.2/1.0 = 0.2. A missing
            // value (NaN) or a sum within 0.001 of zero gives 0 rather than a NaN or a huge ratio.
            double Calculate(double ce, double cf)
            {
                if(double.IsNaN(ce) || double.IsNaN(cf))
                    return 0;

                if(Math.Abs(ce + cf) <= 0.001)
                    return 0;

                return Math.Abs((ce - cf) / (ce + cf));
            }

            // A null relative voltage is turned into NaN so that the local function treats that
            // pair as absent.
            double acU2 = result.GetResult("A.C").VoltageRelative ?? double.NaN;
            double abU2 = result.GetResult("A.B").VoltageRelative ?? double.NaN;

            double baU2 = result.GetResult("B.A").VoltageRelative ?? double.NaN;
            double bcU2 = result.GetResult("B.C").VoltageRelative ?? double.NaN;

            double caU2 = result.GetResult("C.A").VoltageRelative ?? double.NaN;
            double cbU2 = result.GetResult("C.B").VoltageRelative ?? double.NaN;

            // The three pair terms are summed and always divided by 3, so a pair with missing data
            // pulls the average down. For example 0.2, 0.1 and a missing pair give 0.3/3 = 0.1.
            var imbalance = 0.0;
            imbalance += Calculate(acU2, caU2);
            imbalance += Calculate(baU2, bcU2);
            imbalance += Calculate(abU2, cbU2);
            imbalance /= 3;

            return imbalance;
        }

        public static MbTableData ConvertToTableData(MbResultsModel result)
        {
            var data = new MbTableData
                       {
                           TCI = result.TCI
                       };

            // Rows are appended to the list that `MbTableData` already holds.
            data.Rows.AddRange(EnumerateTableRows(result));
            return data;
        }

        public static IEnumerable<MbTableRow> EnumerateTableRows(MbResultsModel result)
        {
            // Yields one row per phase in the order of `TransformerExtensions.AllPhases`.
            foreach(string phase in TransformerExtensions.AllPhases)
            {
                yield return ConvertToTableRow(result, phase);
            }
        }

        public static MbTableRow ConvertToTableRow(MbResultsModel result, string phase)
        {
            // For row phase "B" the three columns read keys "B.A", "B.B" and "B.C"; the diagonal
            // entry comes from the synthetic result that the method stores alongside each
            // measurement.
            string phaseA = CreatePhaseCombination(phase, "A");
            string phaseB = CreatePhaseCombination(phase, "B");
            string phaseC = CreatePhaseCombination(phase, "C");

            var fvAc = result.GetResult(phaseA);
            var fvAb = result.GetResult(phaseB);
            var fvAt = result.GetResult(phaseC);

            MbResult[] fvs = new[] { fvAc, fvAb, fvAt };

            // The row time is the latest timestamp among its three cells, skipping cells that have
            // none.
            var timestamp = fvs.Where(x => x.Timestamp.HasValue).Max(x => x.Timestamp);
            // Takes the last non-null test current in A, B, C column order and falls back to NaN
            // when no cell has one.
            double iTest = fvs.Select(x => x.ITest).LastOrDefault(x => x.HasValue) ?? double.NaN;

            return new MbTableRow
                   {
                       Timestamp = timestamp,
                       Phase = phase,
                       ITest = iTest,
                       VoltageRelatives = new[] { fvAc.VoltageRelative,  fvAb.VoltageRelative,  fvAt.VoltageRelative },
                       Voltages = new[] { fvAc.Voltage, fvAb.Voltage, fvAt.Voltage }
                   };
        }
    }
}
