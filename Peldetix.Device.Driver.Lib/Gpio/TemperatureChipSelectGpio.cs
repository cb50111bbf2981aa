/*
 * Sets up a chip-select output pin by its name, falling back to fixed chip and pin numbers.
 */
namespace Peldetix.Device.Driver.Lib.Gpio;

public class TemperatureChipSelectGpio : GpioOutputPin
{
    public const int CsGpioChip = 0;
    public const int CsGpioPin = 27;
    public const string PinName = "SODIMM_97_TempCS";

    public TemperatureChipSelectGpio()
    {
        if (!Initialize(PinName))
        {
            // Runs only when initializing by name returns false.
            Initialize(CsGpioChip, CsGpioPin);
        }
    }
}
