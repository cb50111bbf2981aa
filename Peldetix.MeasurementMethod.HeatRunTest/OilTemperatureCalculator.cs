/*
 * Estimates oil temperature during a heat run test, either for a recorded result or for an elapsed
 * time in seconds. The constructor reads the chosen model and its start, end and equilibrium
 * temperatures from the analysis settings. It then builds two delegates, which the public
 * GetOilTemperature overloads call. Either overload returns null when the model is None, a needed
 * setting is missing, or no value can be derived.
 */
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;

namespace Peldetix.MeasurementMethod.HeatRunTest;

internal class OilTemperatureCalculator
{

    /// <summary>
    /// Defaults return null, so the None model and models with missing settings yield no
    /// temperature.
    /// </summary>
    private readonly Func<HrtResultExtended, double?> _getResultTemperature = _ => null;
    private readonly Func<double, double?> _getTemperatureFromTime = _ => null;


    public OilTemperatureCalculator(HrtAnalysisSettings analysisSettings, HrtResultsModel results)
    {
        double? startTemperature = analysisSettings.OilStartTemperature;
        double? endTemperature = analysisSettings.OilEndTemperature;
        double? ecmTemperature = analysisSettings.OilEcmTemperature;

        // The largest elapsed time spans the model curve; with no results it falls back to 1,
        // which avoids dividing by zero.
        double maxSeconds = results.Results.Count > 0 ? results.Results.Max(x => x.ElapsedSeconds) : 1;

        switch (analysisSettings.OilTemperatureModel)
        {
            case OilTemperatureModel.None:
                break;
            case OilTemperatureModel.Constant:

                _getTemperatureFromTime = _ => startTemperature;
                _getResultTemperature = _ => startTemperature;
                break;

            case OilTemperatureModel.Linear:

                if (startTemperature is null || endTemperature is null)
                    break;

                // Cooling per second, for example start 80, end 60 and maxSeconds 1000 give 0.02,
                // so at 500 s the temperature is 70.
                var linearSlope = ((double)startTemperature - (double) endTemperature) / maxSeconds;

                _getTemperatureFromTime = seconds =>
                (seconds == 0
                    ? startTemperature
                    : startTemperature - linearSlope * seconds);

                _getResultTemperature = result => _getTemperatureFromTime(result.ElapsedSeconds);
                break;

            case OilTemperatureModel.Exponential:

                if (startTemperature is null || endTemperature is null || ecmTemperature is null)
                    break;

                double startDiff = (double)startTemperature - (double)ecmTemperature;
                double endDiff = (double)endTemperature - (double)ecmTemperature;
                // Makes the curve reach the end temperature at maxSeconds, for example start 80,
                // end 60, ecm 20 give ln(40/60) ≈ -0.405, so tau ≈ 2.47 × maxSeconds.
                double tau = -maxSeconds / Math.Log(endDiff / startDiff);


                _getTemperatureFromTime = seconds =>
                (seconds == 0
                    ? startTemperature
                    : ecmTemperature + startDiff * Math.Exp(-seconds / tau));

                _getResultTemperature = result => _getTemperatureFromTime(result.ElapsedSeconds);

                break;

            case OilTemperatureModel.TemperatureProbe:

                // The time-based lookup has probe readings only at timer start.
                _getTemperatureFromTime = seconds => GetAverageTemperature(seconds, analysisSettings.TemperatureProbes, results);
                _getResultTemperature = result => GetAverageTemperature(analysisSettings.TemperatureProbes, result.Temperatures);
                break;



            default:
                break;
        }



    }


    public double? GetOilTemperature(HrtResultExtended resultExtended)
    {
        return _getResultTemperature(resultExtended);
    }

    public double? GetOilTemperature(double seconds)
    {
        return _getTemperatureFromTime(seconds);
    }


    private static double? GetAverageTemperature(double seconds, IEnumerable<int> selectedTemperatureProbes, HrtResultsModel results)
    {
        return seconds == 0
           ? GetAverageTemperature(selectedTemperatureProbes, results.TemperaturesAtTimerStart)
           : null;
    }

    private static double? GetAverageTemperature(IEnumerable<int> selectedTemperatureProbes, double[] temperatures)
    {
        // Index 0 and indexes past the array end are skipped.
        var probeValues = selectedTemperatureProbes.Where(index => index >= 1 && index < temperatures.Length).ToArray();
        if (probeValues.Length == 0)
            return null;

        double averageTemp = probeValues.Select(index => temperatures[index]).Average();

        // A NaN reading carries through Average and is returned as null.
        return double.IsNaN(averageTemp) ? null : averageTemp;
    }



}
