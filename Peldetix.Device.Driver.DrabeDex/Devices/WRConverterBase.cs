/*
 * Abstract base for converters of a winding resistance result bound to one measurement channel, H
 * or L. The concrete subclasses forward Convert to the IWRConverter held in converter, which
 * writes ConvertVal and ConvertUnit into the same result object.
 */
using Peldetix.Device.Driver.Lib.Misc;
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public abstract class WRConverterBase : mATOSCommand
    {
        /// <summary> H or L </summary>
        public char Ch;

        public string Unit { get; protected set; } = "";

        /// <summary> Used for a subtype implementation </summary>
        public IWRConverter converter;

        /// <summary> Base Class </summary>
        /// <param name="ch">H or L</param>
        /// <param name="Caption"></param>
        protected WRConverterBase(char ch, string Caption) : base(Caption)
        {
            // Any other letter is rejected at construction, so Ch is always 'H' or 'L'.
            if (ch is 'H' or 'L') Ch = ch;
            else throw new ArgumentException();
        }

        /// <summary> Implement this function to update a ConvertVal of a GotResultWR object </summary>
        /// <param name="res"> The same object again will get an update </param>
        public abstract void Convert(DeviceControl.GotResultWR res);
    }

}
