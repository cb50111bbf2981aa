using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.Lib.DeviceControl;

public class BoolFlagGroup
{
    /// <summary>
    /// ERROR: the flag string is not valid; SIGN_POR: an error flag (e.g. power-on reset, fatal)
    /// was set and the reset command was sent; OK: no error flag set.
    /// </summary>
    public enum ScanResponse
    {
        ERROR,
        SIGN_POR,
        OK
    }

    public List<BoolFlag> FlagGroup { get; set; }
    public string ResetCommand;
    public Action PostScan;
    public Action<string> ResetFail;
    public Action<Exception> ExceptionInScan;

    private readonly int ByteLength;

    public BoolFlagGroup(List<BoolFlag> allflags, int group, int byteLength, string resetCommand, Action postScan, Action<string> resetFail)
    {
        FlagGroup = FilterGroupBoolFlags(group, allflags);
        ResetCommand = resetCommand;
        PostScan = postScan;
        ByteLength = byteLength;
        ResetFail = resetFail;
    }

    /// <summary>
    /// Bytes zu Int
    /// Daten sind bitkodiert...
    /// D.h. alle Bytes müssen Bit7=0 und Bit6=1 haben...
    /// </summary>
    /// <param name="Data">byte-Array Daten</param>
    /// <returns>64 Bit aus dem Datenstrom</returns>
    public static ulong DataBit2uint(char[] Data)
    {

        ulong tmp = 0;

        try
        {
            for (int i = 0; i < Data.Length; i++)
                unchecked
                {
                    tmp |= (((ulong)Data[i]) & 0xFF) << (8 * i);
                }

            return tmp;
        }
        catch
        {
            return 0;
        }


    }

    private static char FmtChar(ulong x)
    {
        x |= 64;// Bit 6 setzen
        return (char)(x & 0xFF);
    }

    /// <summary>
    /// HMI Device Code - String
    /// </summary>
    public string Convert_ulong2String(ulong code)
    {
        var arr = new char[ByteLength];
        for (int i = 0; i < ByteLength; i++)
        {
            arr[i] = FmtChar(code & 0xFF);
            code >>= 8;
        }
        return new string(arr);
    }


    /// <summary>
    /// Erzeuge code
    /// </summary>
    public ulong ErrorResetCode()
    {
        ulong tmpResetCode = 0;

        foreach (var itm in FlagGroup)
            if ((itm.ErrCl == BoolFlag.ErrorClass.Error1) && itm.Value)
                tmpResetCode |= itm.Mask64;

        return tmpResetCode;
    }


    private ScanResponse ScanBits(char[] Data)
    {
        foreach (var c in Data)
            if ((c & 0b1100_0000) != 0b0100_0000)
                return ScanResponse.ERROR;

        var N = DataBit2uint(Data);
        return ScanBits(N);
    }

    public ScanResponse ScanBits(ulong N)
    {
        bool eflag = false;

        foreach (var itm in FlagGroup)
        {
            itm.ReadBit(N);
            if (itm.ErrCl == BoolFlag.ErrorClass.Error1)
                eflag |= itm.Value;
        }

        if (eflag)
            return ScanResponse.SIGN_POR;

        return ScanResponse.OK;
    }



    /// <summary>
    ///     Böse Hackerei um jede BoolFlag-Variable des zugehörigen Typs
    ///     zu erfassen
    /// </summary>
    /// <param name="type">Typ mit BoolFlag-Feldern</param>
    /// <returns>Liste der Flags</returns>
    public static List<BoolFlag> ListOfAllBoolFlags(Type type)
    {
        var flags = type.GetFields();
        var lst = new List<BoolFlag>();

        foreach (var field in flags)
        {
            if (field.GetValue(field) is BoolFlag f)
                lst.Add(f);
        }

        return lst;
    }

    /// <summary>
    /// Filter the flaglist by group
    /// </summary>
    public static List<BoolFlag> FilterGroupBoolFlags(int group, List<BoolFlag> list)
    {
        return list.Where(r => r.Group == group).ToList();
    }

    /// <summary>
    /// Send DT-Kommando for Scan and Fail
    /// </summary>
    public ScanResponse Scan(RYI_SerialDriver ser, string Para, bool NoLog)
    {
        try
        {

            var res = ScanBits(Para.ToCharArray());
            switch (res)
            {
                case ScanResponse.SIGN_POR:
                    var Code = ErrorResetCode();

                    var resetcmd = ResetCommand + "," + Convert_ulong2String(Code);

                    if (!ser.ExecCmd(resetcmd, out _, 0, NoLog).IfOk())
                    {
                        ResetFail?.Invoke(ResetCommand);
                    }

                    PostScan?.Invoke();

                    return ScanResponse.SIGN_POR;
                default:
                    return res;
            }


        }
        catch (Exception e)
        {
            ExceptionInScan?.Invoke(e);
            throw;
        }
    }
}
