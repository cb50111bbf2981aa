/*
 * Checks the recorded heat-run points, then fits a curve to the winding-minus-oil temperature
 * difference over elapsed time. The fit runs separately for the H and X side, and each side's
 * code, curve parameters, fitted difference at 0 s and estimated start temperature are written
 * into the passed analysis object in place. AnalyzeResults runs the shared checks and stops at the
 * first failure, setting the same code on both sides. AnalyseResults then resets and fills one
 * side. GetRegressionCurve tries a Levenberg-Marquardt fit and falls back to linear regression
 * when that fit is out of range. GetEstimatedWindingTemperature later rebuilds a curve from the
 * stored parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.Mathematics;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using static Peldetix.Device.Driver.Lib.Mathematics.LevenbergMarquardt;

namespace Peldetix.MeasurementMethod.HeatRunTest
{
    internal class HrtAnalyzer
    {
        private readonly ILogger _logger;

        public HrtAnalyzer(ILogger logger)
        {
            _logger = logger;
        }

        public HrtResultAnalysis AnalyzeResults(HrtResultAnalysis resultAnalysis, IList<HrtResultExtended> results)
        {
            // With no results the analysis is returned untouched: no code is set, so both sides
            // keep whatever state they had.
            if (results.Count == 0) return resultAnalysis;

            if (!CheckOilTemperatureModel(resultAnalysis.AnalysisSettings.OilTemperatureModel))
            {
                SetError(resultAnalysis, AnalysisResultCode.NoOilTemperatureModel);
                return resultAnalysis;
            }

            // Integer division caps skips at a fifth of the intervals: 51 results allow 10 skipped
            // points, but 50 results allow only 9. The check uses the configured
            // SkippedDatapointCount, not a count of IsSkipped flags.
            var maxSkippedDatapointCount = (results.Count - 1) / 5;
            if (resultAnalysis.AnalysisSettings.SkippedDatapointCount > maxSkippedDatapointCount)
            {
                SetError(resultAnalysis, AnalysisResultCode.TooManyDataPointSkipped);
                return resultAnalysis;
            }

            var resultList = results.Where(x => !x.IsSkipped).ToList();
            // At least 10 points must remain after the flagged ones are removed; each side later
            // needs 5 usable temperature pairs of its own.
            if (resultList.Count < 10)
            {
                SetError(resultAnalysis, AnalysisResultCode.NotEnoughDataPoints);
                return resultAnalysis;
            }

            // The oil start temperature is taken from the point at exactly 0 s in the full list,
            // whether skipped or not. Without such a point it is NaN, and no estimated start
            // temperature is set.
            var oilStartTemperature = results.FirstOrDefault(x => x.ElapsedSeconds == 0)?.OilTemperature ?? double.NaN;
            AnalyseResults(resultAnalysis.HSideAnalysisResult, oilStartTemperature, resultList, x => GetDeltaTemperature(x.HSideWindingTemperature, x.OilTemperature));
            AnalyseResults(resultAnalysis.XSideAnalysisResult, oilStartTemperature, resultList, x => GetDeltaTemperature(x.XSideWindingTemperature, x.OilTemperature));
            return resultAnalysis;
        }

        /// <summary>
        /// Returns winding minus oil only when both are present and finite, e.g. 85.2 and 60.0 give
        /// 25.2. Otherwise it returns null, which AnalyseResults turns into NaN and drops.
        /// </summary>
        private static double? GetDeltaTemperature(double? windingTemperature, double? oilTemperature)
        {
            if (double.IsFinite(oilTemperature.GetValueOrDefault(double.NaN)) && double.IsFinite(windingTemperature.GetValueOrDefault(double.NaN)))
                return windingTemperature - oilTemperature;
            return null;
        }

        public static void ResetAnalysisResult(HrtResultSideAnalysis analysisResult)
        {
            if (analysisResult == null) return;

            analysisResult.ResultCode = AnalysisResultCode.NotAnalysed;
            analysisResult.DeltaTemperature = null;
            analysisResult.EstimatedWindingStartTemperature = null;
            analysisResult.WindingThermalTime = null;
            analysisResult.CurveParameters = null;
        }

        public static void SetAnalysisError(HrtResultSideAnalysis analysisResult, AnalysisResultCode resultCode)
        {
            if (analysisResult == null) return;

            analysisResult.ResultCode = resultCode;
        }

        /// <summary>
        /// Sets the result code for the H side and X side results.
        /// </summary>
        public void SetError(HrtResultAnalysis resultAnalysis, AnalysisResultCode resultCode)
        {
            SetAnalysisError(resultAnalysis.HSideAnalysisResult, resultCode);
            SetAnalysisError(resultAnalysis.XSideAnalysisResult, resultCode);
        }

        private bool CheckOilTemperatureModel(OilTemperatureModel oilTemperatureModel)
        {
            switch (oilTemperatureModel)
            {
                case OilTemperatureModel.Constant:
                case OilTemperatureModel.Linear:
                case OilTemperatureModel.Exponential:
                case OilTemperatureModel.TemperatureProbe:
                    return true;
                default:
                    return false;
            }
        }

        private void AnalyseResults(HrtResultSideAnalysis analysisResult, double oilStartTemperature, IEnumerable<HrtResultExtended> results, Func<HrtResultExtended, double?> getTemperatureValue)
        {
            if (analysisResult == null) return;

            // Resetting first means a failed or short run never leaves values from an earlier
            // analysis beside the new result code.
            ResetAnalysisResult(analysisResult);
            try
            {
                // A point is kept only with a usable difference and oil temperature; a difference
                // of exactly 0 is also treated as missing.
                var tempData = results
                    .Select(x => new { Time = x.ElapsedSeconds, WindingTemperature = getTemperatureValue(x).GetValueOrDefault(double.NaN), OilTemperature = x.OilTemperature.GetValueOrDefault(double.NaN) })
                    .Where(x => !double.IsNaN(x.WindingTemperature) && x.WindingTemperature != 0 && !double.IsNaN(x.OilTemperature))
                    .ToList();
                // Fewer than 5 usable pairs is reported as NoSolutionfound, not as AnalysisError.
                if (tempData.Count < 5)
                {
                    analysisResult.ResultCode = AnalysisResultCode.NoSolutionfound;
                    return;
                }

                var timeValues = tempData.Select(x => x.Time).ToArray();
                var temperatureValues = tempData.Select(x => x.WindingTemperature).ToArray();
                var curveFit = GetRegressionCurve(timeValues, temperatureValues);

                analysisResult.ResultCode = AnalysisResultCode.Success;
                // Only the first Ordnung parameters are stored, so their count later tells
                // GetEstimatedWindingTemperature which curve type to rebuild.
                analysisResult.CurveParameters = curveFit.Para.Take(curveFit.Ordnung).ToArray();
                analysisResult.DeltaTemperature = curveFit.Fx(0.0);
                // The thermal time is set only for fits with more than two parameters, e.g.
                // Para[1] = -1/600 gives 600 s.
                if (curveFit.Ordnung > 2)
                    analysisResult.WindingThermalTime = -1.0 / curveFit.Para[1];
                // Start temperature = fitted difference at 0 s + oil at 0 s, e.g. 12.5 + 40.0 =
                // 52.5.
                if (!double.IsNaN(oilStartTemperature))
                    analysisResult.EstimatedWindingStartTemperature = analysisResult.DeltaTemperature + oilStartTemperature;
            }
            catch (Exception ex)
            {
                // Any exception is logged and becomes AnalysisError for this side only; the other
                // side is still analysed afterwards.
                _logger.LogError(ex, "HRT Analysis: Unable to analyze results.");
                analysisResult.ResultCode = AnalysisResultCode.AnalysisError;
            }
        }

        private Curve GetRegressionCurve(double[] times, double[] temperatures)
        {
            var curve = GetExponentialRegressionCurve(times, temperatures);
            if (curve != null)
                return curve;
            _logger.LogDebug("HRT Analysis: Exponential curve failed, use linear regression");
            return GetLinearRegressionCurve(times, temperatures);
        }

        private Curve GetExponentialRegressionCurve(double[] times, double[] temperatures)
        {
            var curve = new Curve() { t_n = times, y_n = temperatures, m_dat = times.Length };
            curve.n_par = curve.Ordnung;
            curve.Para[0] = 5;  // delta temperature winding at t == 0
            // This start guess is a 300 s time constant under the -1/Para[1] rule used below.
            curve.Para[1] = -1.0 / 300.0;
            curve.Para[2] = 1;
            var levenbergMarquardt = new LevenbergMarquardt() { curve = curve };
            levenbergMarquardt.lm_minimize_der();
            var deltaTemperature = curve.Para[0];
            var heatRunTime = -1.0 / curve.Para[1];
            const int maxHeatRunTime_sec = 60 * 60; // 1h
            // The fit is rejected when the difference at 0 s is outside 0..120, the time
            // -1/Para[1] is negative or above 3600 s, or info is outside 0..4. A positive Para[1]
            // always fails, because it makes the time negative.
            if (deltaTemperature > 120 || deltaTemperature < 0
                || heatRunTime < 0 || heatRunTime > maxHeatRunTime_sec
                || levenbergMarquardt.info < 0 || levenbergMarquardt.info > 4)
                return null;
            return curve;
        }

        /// <summary>
        /// Copies the regression's a and b into a CurveLinear, so both fits leave as the same Curve
        /// type; this fallback is not range-checked.
        /// </summary>
        private Curve GetLinearRegressionCurve(double[] times, double[] temperatures)
        {
            var linearRegression = new LineareRegression(times, temperatures);
            Curve curve = new CurveLinear();
            curve.t_n = times;
            curve.y_n = temperatures;
            curve.m_dat = times.Length;
            curve.n_par = curve.Ordnung;
            curve.Para[0] = linearRegression.a;
            curve.Para[1] = linearRegression.b;
            return curve;
        }

        /// <summary>
        /// Returns the estimated winding temperature
        /// </summary>
        /// <param name="elapsedSeconds">Elapsed time since begin of heat run test</param>
        /// <param name="oilTemperature">Actual oil temperature</param>
        /// <param name="analysisResult">Analysis result</param>
        /// <returns>Estimated winding temperature</returns>
        public static double? GetEstimatedWindingTemperature(double elapsedSeconds, double? oilTemperature, HrtResultSideAnalysis analysisResult)
        {
            // Only a successful analysis with at least two stored parameters and a known oil
            // temperature gives an estimate; otherwise null.
            if (!oilTemperature.HasValue || analysisResult == null || analysisResult.ResultCode != AnalysisResultCode.Success || analysisResult.CurveParameters == null || analysisResult.CurveParameters.Length < 2)
                return null;
            // Two parameters mean the linear fallback was stored; any other count is evaluated as
            // the exponential Curve. The result is the given oil temperature plus the fitted
            // difference at elapsedSeconds.
            var curve = analysisResult.CurveParameters.Length == 2 ? new CurveLinear() : new Curve();
            return oilTemperature.Value + curve.Fx(elapsedSeconds, analysisResult.CurveParameters);
        }
    }
}
