using System.Device.Gpio;

namespace Peldetix.Device.Driver.Lib.Gpio;

public class BoardLedGpio : GpioOutputPin
{
    public const int LedGpioChip = 3;
    public const int LedGpioPin = 11;
    public const string PinName = "SODIMM_69_Led";

    public BoardLedGpio()
    {
        if (!Initialize(PinName))
        {
            Initialize(LedGpioChip, LedGpioPin);
        }
    }

    /// <summary>
    /// The LED lights when the pin is low, so on and off map to low and high.
    /// </summary>
    public void LedOn()
    {
        SetPinLow();
    }

    public void LedOff()
    {
        SetPinHigh();
    }

    public void ToggleLed()
    {
        if (ReadPin() == PinValue.High)
        {
            SetPinLow();
        }
        else
        {
            SetPinHigh();
        }
    }
}
