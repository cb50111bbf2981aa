/*
 * Averages a selected set of temperature sources. The config string picks them by character: E for
 * the fixed TempE value and 1 to 5 for measured probes. The constructor records which sources are
 * used and how many. CalcAvgTemp writes the average into a result, and CheckProbesAvailable names
 * the selected probes that reported no value.
 */
using System;
using System.Linq;
using System.Text;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRTempCalc : mATOSCommand
{
    public double TempE;
    public int Anzahl;
    public string Config;

    readonly bool useTe;
    readonly bool useT1;
    readonly bool useT2;
    readonly bool useT3;
    readonly bool useT4;
    readonly bool useT5;

    public WRTempCalc(string Caption, string config) : base(Caption)
    {
        TempE = double.NaN;

        int anz = 0;
        Config = config;

        // Each character counts once however often it occurs, so "112" selects two sources and
        // Anzahl is 2; other characters are ignored.
        useTe = dh('E'); 
        useT1 = dh('1');
        useT2 = dh('2');
        useT3 = dh('3');
        useT4 = dh('4');
        useT5 = dh('5');

        Anzahl = anz;

        bool dh(char c)
        {
            if (Config.IndexOf(c) >= 0)
            {
                anz++;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Sums the selected values and divides by Anzahl: with "12", T1=20 and T2=24 give 22. E takes
    /// TempE, not TempValues[0]; a NaN in any selected value makes the result NaN, and using T5
    /// needs at least six entries.
    /// </summary>
    public double CalcTemp(double[] TempValues)
    {
        if (Anzahl == 0) return double.NaN;

        double tempCalc = 0;

        if (useTe) tempCalc += TempE;
        if (useT1) tempCalc += TempValues[1];
        if (useT2) tempCalc += TempValues[2];
        if (useT3) tempCalc += TempValues[3];
        if (useT4) tempCalc += TempValues[4];
        if (useT5) tempCalc += TempValues[5];

        return tempCalc / Anzahl;
    }

    /// <summary>
    /// Returns true when at least one selected probe is NaN and puts their names in answ, e.g. "T2"
    /// or "TE,T1". False with an empty answ means every selected probe has a value; TE is checked
    /// at index 0.
    /// </summary>
    public bool CheckProbesAvailable(DeviceControl.GotResultWR resWR, out string answ)
    {
        var sb = new StringBuilder();

        if (useTe && double.IsNaN(resWR.TempsMeasured[0])) sb.Append("TE,");
        if (useT1 && double.IsNaN(resWR.TempsMeasured[1])) sb.Append("T1,");
        if (useT2 && double.IsNaN(resWR.TempsMeasured[2])) sb.Append("T2,");
        if (useT3 && double.IsNaN(resWR.TempsMeasured[3])) sb.Append("T3,");
        if (useT4 && double.IsNaN(resWR.TempsMeasured[4])) sb.Append("T4,");
        if (useT5 && double.IsNaN(resWR.TempsMeasured[5])) sb.Append("T5,");

        answ = sb.ToString().TrimEnd(',');
        return answ.Length > 0;
    }

    public void CalcAvgTemp(DeviceControl.GotResultWR resWR) => resWR.Tempcalc = CalcTemp(resWR.TempsMeasured);

    public void CalcAvgTemp(DeviceControl.GotResultTR resTR) => resTR.Tempcalc = CalcTemp(resTR.TempsMeasured);


    static public WRTempCalc WRTemp_None = new WRTempCalc("No", "");
    /// <summary>
    /// Always yields 25, since TempE is its only source.
    /// </summary>
    static public WRTempCalc WRTemp_Te_25 = new WRTempCalc("Te", "E") { TempE = 25 };
    static public WRTempCalc WRTemp_T12 = new WRTempCalc("T1,T2", "12");
    static public WRTempCalc WRTemp_T123 = new WRTempCalc("T1,T2,T3", "123");
}
