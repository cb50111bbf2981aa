/*
 * Represents each instrument response as an object pairing a one-byte code with a short display
 * name, with one shared instance per known code. Equality, hashing and the status checks look only
 * at the code, so any instance built with the same code equals the shared one. The name is used
 * only for display, through ToString.
 */
using System;
using System.Diagnostics;

namespace Peldetix.Device.Driver.Lib.SerialDriver;

public class RYI_Responds : IEquatable<RYI_Responds>
{
    //***********
    //* Defines *
    //***********
    public readonly byte Code;
    public readonly string Name;
    /// <summary>
    /// Stores the values as given, with no check that the code is one of the defined constants or
    /// that the name matches it.
    /// </summary>
    public RYI_Responds(byte _Code, string _Name)
    {
        Code = _Code;
        Name = _Name;
    }

    // Code responses
    public const byte RYI_Ok = 1;
    public const byte RYI_Fail = 2;
    public const byte RYI_Range = 3;
    public const byte RYI_NoResult = 4;
    public const byte RYI_Ovld = 5;
    public const byte RYI_Calib = 6;
    public const byte RYI_NotAllowed = 7;
    public const byte RYI_C8 = 8;
    public const byte RYI_C9 = 9;
    public const byte RYI_C10 = 10;
    public const byte RYI_C11 = 11;
    public const byte RYI_C12 = 12;
    public const byte RYI_Term = 13;
    public const byte RYI_PE = 14;
    public const byte RYI_Error = 15;
    public const byte RYI_NoCom = 16;

    // Codes under the names the device handlers switch on.
    /// <summary>Data answer (a line of text), the same code as <see cref="RYI_Term"/>.</summary>
    public const byte cRYI_Ready = RYI_Term;
    /// <summary>No answer in time: RecData then returns cRYI_Error.</summary>
    public const byte cRYI_TimeOut = RYI_Error;
    /// <summary>The port was closed, so no answer could come.</summary>
    public const byte cRYI_DelayTimeOut = RYI_NoCom;

    /// <summary>
    /// Response codes as command handlers read them.
    /// </summary>
    public enum enumResp : byte
    {
        OkResponse = RYI_Ok,
        RangeExceeded = RYI_Range,
        InvalidLogic = RYI_NotAllowed,
        OkRequest = RYI_Term,
    }

    /// <summary>
    /// Response codes; a frequency setter answers TR_varifreq when the device runs with a variable
    /// frequency.
    /// </summary>
    public enum eCode : byte
    {
        OK = RYI_Ok,
        TR_varifreq = RYI_C8,
    }

    /// <summary>
    /// Code 0 has no named constant and stands for no response, with an empty name.
    /// </summary>
    public static RYI_Responds cRYI_None = new RYI_Responds(0, "");
    public static RYI_Responds cRYI_Ok = new RYI_Responds(RYI_Ok, "Ok");
    public static RYI_Responds cRYI_Fail = new RYI_Responds(RYI_Fail, "Fail");
    public static RYI_Responds cRYI_Range = new RYI_Responds(RYI_Range, "Range");
    public static RYI_Responds cRYI_NoResult = new RYI_Responds(RYI_NoResult, "NoResul");
    public static RYI_Responds cRYI_Ovld = new RYI_Responds(RYI_Ovld, "Ovld");
    public static RYI_Responds cRYI_Calib = new RYI_Responds(RYI_Calib, "Calib");
    public static RYI_Responds cRYI_NotAllowd = new RYI_Responds(RYI_NotAllowed, "NoAllow");
    public static RYI_Responds cRYI_C8 = new RYI_Responds(RYI_C8, "C8");
    public static RYI_Responds cRYI_C9 = new RYI_Responds(RYI_C9, "C9");
    public static RYI_Responds cRYI_C10 = new RYI_Responds(RYI_C10, "C10");
    public static RYI_Responds cRYI_C11 = new RYI_Responds(RYI_C11, "C11");
    public static RYI_Responds cRYI_C12 = new RYI_Responds(RYI_C12, "C12");
    public static RYI_Responds cRYI_Terminator = new RYI_Responds(RYI_Term, "\\r");
    public static RYI_Responds cRYI_ParityErr = new RYI_Responds(RYI_PE, "PE");
    public static RYI_Responds cRYI_Error = new RYI_Responds(RYI_Error, "Error");
    public static RYI_Responds cRYI_NoCom = new RYI_Responds(RYI_NoCom, "NoCom");

    /// <summary>
    /// Listed in ascending code order, so the element at index n has Code n, from 0 through 16; an
    /// index above 16 falls outside the array.
    /// </summary>
    public static RYI_Responds[] RYI_Array = new[] { cRYI_None, cRYI_Ok, cRYI_Fail, cRYI_Range, cRYI_NoResult ,cRYI_Ovld, cRYI_Calib,
        cRYI_NotAllowd, cRYI_C8, cRYI_C9, cRYI_C10, cRYI_C11, cRYI_C12, cRYI_Terminator, cRYI_ParityErr, cRYI_Error, cRYI_NoCom
    };
    
    /// <summary>
    /// Compares codes rather than names, so two objects with the same code are equal even if their
    /// names differ.
    /// </summary>
    public bool Equals(RYI_Responds? other)
    {
        if (ReferenceEquals(other, null)) return false;
        if (ReferenceEquals(this, other)) 
            return true;
        return this.Code == other.Code;
    }

    public override bool Equals(Object? obj) => Equals(obj as RYI_Responds);
    /// <summary>
    /// Returning the code keeps hashing consistent with Equals, since equal objects always share a
    /// code.
    /// </summary>
    public override int GetHashCode() => this.Code;

    /// <summary>
    /// Checks a null left side here because calling Equals on it would throw; null equals only
    /// null.
    /// </summary>
    public static bool operator ==(RYI_Responds a, RYI_Responds b)
    {
        if (ReferenceEquals(a,null))
            return ReferenceEquals(b, null);

        return a.Equals(b);
    }
    public static bool operator !=(RYI_Responds a, RYI_Responds b) => !(a == b);
    [DebuggerStepThrough]
    public bool IfTerminator() => Code == RYI_Term;
    [DebuggerStepThrough]
    public bool IfOk() => Code == RYI_Ok;
    /// <summary>
    /// Treats the terminator like success, so only codes other than 1 and 13 count as not ok; for
    /// example Fail (2) gives true and Terminator (13) gives false.
    /// </summary>
    [DebuggerStepThrough]
    public bool IsNotOk() => Code != RYI_Ok && Code != RYI_Term;
    [DebuggerStepThrough]
    public bool IfFail() => Code == RYI_Fail;
    
    public override string ToString() => Name;
}
