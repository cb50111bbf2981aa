/*
 * Models one boolean status bit of a 64-bit device word: the constructor turns byte and bit
 * numbers into a mask, ReadBit tests it and hands the result to SetValue, and SetValue records
 * edges and raises events only on a real change. Error class, group, device messages and display
 * texts are data for callers; the current value selects which message and text apply.
 */
using System;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.Lib.DeviceControl;

public class BoolFlag
{
    public static event EventHandler<BoolFlag> OnChangeDefault;

    public event EventHandler<bool> OnChange, OnChangeSet;

    public void AddEvent(EventHandler<bool> evnt)
        => AddEvent(evnt, false);

    public void AddEvent(EventHandler<bool> evnt, bool Fire)
    {
        OnChange += evnt;
        if (Fire) FireOnChange();
    }

    /// <summary>
    /// Warn-Class
    /// </summary>
    public enum ErrorClass
    {
        /// <summary>Error1: an error the device is told to reset; Error2: a warning.</summary>
        NoMsg = 0, Error1, Error2, Info
    }

    public ErrorClass ErrCl;


    #region Read-back event

    /// <summary>
    /// Yields TRM_neg when the value is false; constructors that take only a positive message leave
    /// TRM_neg null.
    /// </summary>
    public DCMessage.DeviceMessage TRM
        => Value ? TRM_pos : TRM_neg;

    public DCMessage.DeviceMessage TRM_pos;
    public DCMessage.DeviceMessage TRM_neg;

    #endregion
    public int Group;

    public ulong Mask64;

    public string Name;

    public bool ValueChanged { get; set; }

    public bool ValueLatched { get; set; }

    public bool Value { get; private set; }
    private bool Value_1 { get; set; }


    /// <summary>
    ///     Displayname, kommt aus dem Textsystem
    /// </summary>
    public string sTextPos;

    /// <summary>
    ///     Displayname, kommt aus dem Textsystem
    /// </summary>
    public string sTextNeg;

    /// <summary>
    /// Falls back to "True" or "False" when the display text for the current state is null.
    /// </summary>
    public string Text
        => (Value ? sTextPos : sTextNeg) ?? Value.ToString();



    public BoolFlag(byte group, byte _ByteNum, byte _BitNum, string _Name, ErrorClass w,
    DCMessage.DeviceMessage TRpos, DCMessage.DeviceMessage TRneg, string pos, string neg) : this(group, _ByteNum, _BitNum, _Name, w, TRpos, TRneg)
    {

        sTextPos = pos;
        sTextNeg = neg;
    }


    public BoolFlag(byte group, byte _ByteNum, byte _BitNum, string _Name, ErrorClass w,
        DCMessage.DeviceMessage pos, DCMessage.DeviceMessage neg) : this(group, _ByteNum, _BitNum, _Name, w)
    {
        TRM_pos = pos;
        TRM_neg = neg;
    }

    public BoolFlag(byte group, byte _ByteNum, byte _BitNum, string _Name, ErrorClass w,
        DCMessage.DeviceMessage pos) : this(group, _ByteNum, _BitNum, _Name, w)
    {
        TRM_pos = pos;
    }

    public BoolFlag(byte group, byte _ByteNum, byte _BitNum, string _Name) : this(group, _ByteNum, _BitNum, _Name, ErrorClass.NoMsg)
    {
    }

    public BoolFlag(byte group, byte _ByteNum, byte _BitNum, string _Name, ErrorClass w)
    {
        Value = false;

        Name = _Name;
        // Bit position is byte times 8 plus bit, using only the low three bits of the byte number
        // so bytes 0 to 7 map into 64 bits; byte 2, bit 3 gives 1 << 19.
        Mask64 = ((ulong)1) << (_BitNum + ((_ByteNum & 7) * 8));

        ErrCl = w;
        Group = group;
    }



    public void SetValue(bool newvalue)
    {
        // Value_1 keeps the previous value for edge detection; ValueLatched and ValueChanged are
        // only set here, never cleared, so whoever reads them must reset them.
        Value_1 = Value;
        Value = newvalue;

        // falls Latch nicht genutzt wird, wird Latch automatisch gesetzt

        if (Value & !Value_1)
            ValueLatched = true;

        if (Value != Value_1)
            ValueChanged = true;



        // Setting the same value again raises no events; on a false-to-true change OnChangeSet
        // runs before OnChange, then the static OnChangeDefault.
        if (Value != Value_1)
        {
            if (Value)
                FireOnChangeSet();

            FireOnChange();
            FireOnChangeDefault();
        }
    }

    public void FireOnChangeDefault()
        => OnChangeDefault?.Invoke(this, this);

    public void FireOnChange()
        => OnChange?.Invoke(this, Value);

    public void FireOnChangeSet()
        => OnChangeSet?.Invoke(this, Value);

    /// <summary>
    /// !!! liste darf kein enum sein sondern liste von flags
    /// </summary>
    public void ReadBit(ulong Data)
        => SetValue((Data & Mask64) != 0);




    public override string ToString()
        => $"{Name} {Text}";


}
