using System;
using System.Device.Spi;
using System.Threading;
using Peldetix.Device.Driver.Lib.Gpio;

namespace Peldetix.Device.Driver.Lib.Ads1256
{
    /// <summary>
    /// Temperature front end: an ADS1256 on SPI with its chip select on TemperatureChipSelectGpio.
    /// Inputs 0..4 carry the five NTC dividers, input 5 the divider reference. Where no SPI device
    /// or GPIO exists, Initialize leaves IsInitialized false and every reading is NaN.
    /// </summary>
    public class TemperatureSensor : Ads1256
    {
        public const int TemperatureChannels = 5;
        public const int ReferenceChannel = 5;

        private const int SpiBusId = 1;
        private const int SpiChipSelectLine = 0;

        private readonly Action<string> _onSensorData;

        public TemperatureSensor(Action<string> onSensorData) : base(onSensorData)
        {
            _onSensorData = onSensorData;
        }

        public void Initialize()
        {
            try
            {
                // ADS1256: SPI mode 1, SCLK at most fCLKIN / 4.
                Initialize(new SpiConnectionSettings(SpiBusId, SpiChipSelectLine) { Mode = SpiMode.Mode1, ClockFrequency = 1_000_000 },
                    new TemperatureChipSelectGpio());
                WriteRegister(Register.STATUS, CalculateAdconRegisterValue());
                SendCommand(Command.SELFCAL);
                Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                _onSensorData?.Invoke("TemperatureSensor not initialised: " + ex.Message);
                IsInitialized = false;
            }
        }

        /// <summary>
        /// One conversion per NTC input; NaN for all when the sensor is not initialised.
        /// </summary>
        public double[] ReadTemperatureRawValues()
        {
            var values = new double[TemperatureChannels];
            for (var ch = 0; ch < TemperatureChannels; ch++)
                values[ch] = ReadChannel(ch);
            return values;
        }

        public double ReadReferenceRawValue() => ReadChannel(ReferenceChannel);

        private double ReadChannel(int channel)
        {
            if (!IsInitialized)
                return double.NaN;
            try
            {
                EnableChipSelect();
                WriteRegister(Register.MUX, CalculateMuxRegisterValue(channel));
                SendCommand(Command.SYNC);
                SendCommand(Command.WAKEUP);
                // Settling of the digital filter at the default data rate (30 kSPS) is below 1 ms.
                Thread.Sleep(1);
                var raw = ReadData();
                DisableChipSelect();
                // 24-bit two's complement.
                if ((raw & 0x800000) != 0) raw -= 0x1000000;
                return raw;
            }
            catch (Exception ex)
            {
                _onSensorData?.Invoke("TemperatureSensor read failed: " + ex.Message);
                return double.NaN;
            }
        }
    }
}
