/*
 * Talks to the converter over an SPI device and a separate chip-select output pin, both supplied
 * through the protected Initialize, which must run before commands, chip-select changes or
 * register access. Register and data requests use two shared 32-byte buffers: the send buffer is
 * cleared and a frame is built at its start and written; for reads the code then waits a fixed
 * number of microseconds and reads the reply into the start of the read buffer. None of the
 * transfer methods here touch chip select, so callers bracket transfers with EnableChipSelect and
 * DisableChipSelect themselves. Every transfer can be echoed as hex text to an optional callback,
 * and disposal raises chip select and releases both devices.
 */
using System;
using System.Device.Spi;
using System.Linq;
using Peldetix.Device.Driver.Lib.Gpio;
using Peldetix.Device.Driver.Lib.Misc;

namespace Peldetix.Device.Driver.Lib.Ads1256
{
    /// <summary>
    /// ADS1256 base class.
    /// </summary>
    public class Ads1256 : IDisposable
    {
        /// <summary>
        /// Upper bound for the start register's value plus the number of registers in ReadRegisters
        /// and WriteRegisters; a start register valued 8 with 3 registers gives 8 + 3 = 11 and
        /// passes, while 4 registers would throw.
        /// </summary>
        public const int RegisterCount = 11;

        /// <summary>
        /// Microseconds waited between sending a read command and clocking out the reply, passed to
        /// DelayHelper.MicrosecondsDelay.
        /// </summary>
        public const int T6Delay = 10;

        /// <summary>
        /// Request frames are built here from index 0. Because RegisterCount caps the value count
        /// at 11, a WREG frame is at most 2 + 11 bytes, well inside the 32.
        /// </summary>
        private readonly byte[] _sendBuffer = new byte[32];

        /// <summary>
        /// Replies always land at its start, and ReadRegisters returns a span over it, so those
        /// bytes are overwritten by the next read on this instance.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[32];

        // GPIO Connection objects.

        // The SPI device access object.
        private SpiDevice? _spiDevice;

        // GPIO for CS.
        private GpioOutputPin? _chipSelect;

        // Optional delegate that is invoked for every SPI transfer.
        // Parameter is the direction (CMD, TX, RX) and the data being sent, or received as a hex string.
        private readonly Action<string>? _onDataTransfer;

        /// <summary>
        /// Creates a new instance of the <see cref="Ads1256"/> class.
        /// </summary>
        /// <param name="onDataTransfer">Action invoked on every SPI data transfer.</param>
        public Ads1256(Action<string>? onDataTransfer = null)
        {
            // Null turns tracing off; every transfer method calls it with ?.Invoke.
            _onDataTransfer = onDataTransfer;
        }

        /// <summary>
        /// Returns whether the class object is initialized.
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Calculates the value to write to the STATUS register (its ORDER, ACAL and BUFEN bits).
        /// </summary>
        /// <remarks>Refer to the Ads1256 datasheet for additional details.</remarks>
        /// <param name="isBufferEnable">Enables the internal buffer.</param>
        /// <param name="isAutoCalibrationEnable">Enables automatic calibration.</param>
        /// <param name="isOrderLsb">Reverses the order of bits in the 24-bit data output when set to true.</param>
        /// <returns>Value to write to the STATUS register.</returns>
        public static byte CalculateAdconRegisterValue(bool isBufferEnable = false,
            bool isAutoCalibrationEnable = false, bool isOrderLsb = false)
        {
            // Flags are OR-ed into separate bits: buffer plus LSB order gives 0b0010 | 0b1000 =
            // 0x0A, and all flags false gives 0.
            byte result = 0;

            if (isBufferEnable)
            {
                result |= (1 << 1);
            }

            if (isAutoCalibrationEnable)
            {
                result |= (1 << 2);
            }

            if (isOrderLsb)
            {
                result |= (1 << 3);
            }

            return result;
        }

        /// <summary>
        /// Calculates the value to write to the MUX register.
        /// </summary>
        /// <param name="channel">Channel to read the data from.</param>
        /// <returns>Value to write to the MUX register.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="channel"/> should be between 0 and 7.</exception>
        public static byte CalculateMuxRegisterValue(int channel)
        {
            // Checked before the shift, because a channel of 16 would give 0x100 | 0x08 and be cut
            // to 0x08 by the byte cast.
            if (channel is < 0 or > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(channel), "Mux channel must be between 0 an 7.");
            }

            // The channel goes in the high nibble and the low nibble is always 8: channel 3 gives
            // 0x30 | 0x08 = 0x38.
            return (byte)((channel << 4) | 0x08);
        }

        /// <summary>
        /// May run only once per instance and null-checks both arguments. IsInitialized becomes
        /// true only after the SPI device is created and the chip-select pin has opened without
        /// throwing.
        /// </summary>
        protected void Initialize(SpiConnectionSettings spiConnectionSettings, GpioOutputPin chipSelectGpio)
        {
            if (IsInitialized)
            {
                throw new InvalidOperationException("ADS1256 device is already initialized.");
            }

            if (spiConnectionSettings == null)
            {
                throw new ArgumentNullException(nameof(spiConnectionSettings));
            }

            _spiDevice = SpiDevice.Create(spiConnectionSettings);
            _chipSelect = chipSelectGpio ?? throw new ArgumentNullException(nameof(chipSelectGpio));
            _chipSelect.Open();

            IsInitialized = true;
        }

        /// <summary>
        /// Drives the pin low to select the chip; throws InvalidOperationException if Initialize
        /// has not run.
        /// </summary>
        public void EnableChipSelect()
        {
            CheckInitialized();
            _chipSelect?.SetPinLow();
        }

        /// <summary>
        /// Drives the pin high to deselect; Dispose also calls it while the instance is still
        /// initialized.
        /// </summary>
        public void DisableChipSelect()
        {
            CheckInitialized();
            _chipSelect?.SetPinHigh();
        }

        /// <summary>
        /// Reads the next ADC conversion data result.
        /// </summary>
        /// <returns>Raw 24-bit conversion result.</returns>
        public int ReadData()
        {
            ResetReadBuffer();

            // Read data command.
            SendCommand(Command.RDATA);

            // Datasheet Figure t6 timing figure.
            DelayHelper.MicrosecondsDelay(T6Delay);

            // Read 3 bytes to get the ADC conversion result.
            Read(3);

            // Assembles the three bytes most significant first into the low 24 bits, e.g. 0x12
            // 0x34 0x56 gives 0x123456. No sign extension is applied, so the result is in
            // 0..0xFFFFFF.
            var data = (_readBuffer[0] << 16) | (_readBuffer[1] << 8) | _readBuffer[2];

            return data;
        }

        /// <summary>
        /// Sends a command to the ADC.
        /// </summary>
        public void SendCommand(Command command)
        {
            SendCommand((byte)command);
        }

        /// <summary>
        /// Sends a command to the ADC.
        /// </summary>
        public void SendCommand(byte command)
        {
            // Throws InvalidOperationException before any SPI access if Initialize has not run.
            CheckInitialized();

            _spiDevice!.WriteByte(command);

            // Traced after the write as "CMD: " plus two uppercase hex digits, so a byte 0x5 shows
            // as "CMD: 05".
            _onDataTransfer?.Invoke("CMD: " + command.ToString("X2"));
        }

        /// <summary>
        /// Reads the value of a register.
        /// </summary>
        /// <param name="register">Register to read the value from.</param>
        /// <returns>Register value.</returns>
        public byte ReadRegister(Register register)
        {
            // Both buffers start from zeroes, so the frame has nothing left over from an earlier,
            // longer request.
            ResetSendBuffer();

            ResetReadBuffer();

            // The frame is the command merged with the register, then the count minus one; for a
            // single register the second byte is 0.
            _sendBuffer[0] = GetRegisterFirstCommandByte(Command.RREG, register);
            _sendBuffer[1] = GetRegisterSecondCommandByte(1);

            // Send RREG command.
            Write(2);

            // Datasheet Figure t6 timing figure.
            DelayHelper.MicrosecondsDelay(T6Delay);

            // Read the register contents.
            Read(1);

            // The register value is the first and only byte read back.
            return _readBuffer[0];
        }

        /// <summary>
        /// Reads the value of one or more registers.
        /// </summary>
        /// <param name="register">Register to read the value from.</param>
        /// <param name="registerCount">Number of register to read.</param>
        /// <returns>Register value.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Throws when <paramref name="register"/> plus <paramref name="registerCount"/>
        /// is greater than <see cref="RegisterCount"/>.
        /// </exception>
        public ReadOnlySpan<byte> ReadRegisters(Register register, byte registerCount)
        {
            // Validated before any buffer is touched; the register's numeric value plus the count
            // must not exceed RegisterCount.
            if ((byte)register + registerCount > RegisterCount)
            {
                throw new ArgumentOutOfRangeException(nameof(registerCount),
                    $"registerCount exceed the maximum that can be read (register + registerCount should not be greater than {RegisterCount}).");
            }

            ResetSendBuffer();

            ResetReadBuffer();

            _sendBuffer[0] = GetRegisterFirstCommandByte(Command.RREG, register);
            _sendBuffer[1] = GetRegisterSecondCommandByte(registerCount);

            // Send RREG command.
            Write(2);

            // Datasheet Figure t6 timing figure.
            DelayHelper.MicrosecondsDelay(T6Delay);

            // Read the register contents.
            Read(registerCount);

            // The span aliases _readBuffer, so a caller that needs the values after another read
            // must copy them first.
            return new ReadOnlySpan<byte>(_readBuffer, 0, registerCount);
        }

        /// <summary>
        /// Writes the specified <paramref name="registerValues"/> starting at the given <paramref name="register"/>.
        /// </summary>
        /// <param name="register">The start register to write the value to.</param>
        /// <param name="registerValues">Values to write.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para>Throws when <paramref name="registerValues"/> length is less than 1.</para>
        /// <para>Throws when the number of <paramref name="registerValues"/> written exceed
        /// the <see cref="RegisterCount"/> boundary.</para>
        /// </exception>
        public void WriteRegisters(Register register, params byte[] registerValues)
        {
            // An empty array is rejected here before any frame is built.
            if (registerValues.Length < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(registerValues), "At least one registerValues must be given.");
            }

            // The same bound as ReadRegisters: a start register valued 9 with two values gives 11
            // and passes.
            if ((byte)register + registerValues.Length > RegisterCount)
            {
                throw new ArgumentOutOfRangeException(nameof(registerValues),
                    $"The number of registerValues exceed the maximum that can be written (register + registerValues.Length should be less than {RegisterCount}).");
            }

            // Only the send buffer is cleared, since WREG reads nothing back.
            ResetSendBuffer();

            // WREG requires two bytes.
            _sendBuffer[0] = GetRegisterFirstCommandByte(Command.WREG, register);
            _sendBuffer[1] = GetRegisterSecondCommandByte(registerValues.Length);

            // The values follow the two command bytes, so value i is stored at index i + 2.
            for (var i = 0; i < registerValues.Length; i++)
            {
                _sendBuffer[i + 2] = registerValues[i];
            }

            // Send WREG command and the value that we want to store.
            Write(2 + registerValues.Length);
        }

        /// <summary>
        /// Writes the specified <paramref name="registerValue"/> to the given <paramref name="register"/>.
        /// </summary>
        /// <param name="register">Register to write the value to.</param>
        /// <param name="registerValue">Register value to write to.</param>
        public void WriteRegister(Register register, byte registerValue)
        {
            ResetSendBuffer();

            // WREG requires two bytes.
            _sendBuffer[0] = GetRegisterFirstCommandByte(Command.WREG, register);
            _sendBuffer[1] = GetRegisterSecondCommandByte(1);
            _sendBuffer[2] = registerValue;

            // Send WREG command and the value that we want to store.
            Write(3);
        }

        /// <summary>
        /// Writes bytes from buffer to the SPI device.
        /// </summary>
        public void Write(ReadOnlySpan<byte> buffer)
        {
            // The trace is built after the write by copying the span with ToArray and joining
            // uppercase hex pairs with spaces, e.g. "TX : 0A 1F".
            _spiDevice!.Write(buffer);

            _onDataTransfer?.Invoke("TX : " + string.Join(" ", buffer.ToArray().Select(x => x.ToString("X2"))));
        }

        /// <summary>
        /// Reads bytes from the SPI device into the buffer until buffer is full.
        /// </summary>
        public void Read(Span<byte> buffer)
        {
            // The device fills the whole span; the trace is emitted afterwards, so it shows the
            // received bytes.
            _spiDevice!.Read(buffer);

            _onDataTransfer?.Invoke("RX : " + string.Join(" ", buffer.ToArray().Select(x => x.ToString("X2"))));
        }

        /// <summary>
        /// Sends a slice of _sendBuffer; every caller uses the default offset 0, matching frames
        /// that are always built from index 0.
        /// </summary>
        private void Write(int writeSize, int startOffset = 0)
        {
            Write(new ReadOnlySpan<byte>(_sendBuffer, startOffset, writeSize));
        }

        /// <summary>
        /// Reads into a slice of _readBuffer; with the default offset 0 the reply starts at index
        /// 0, where ReadData and the register reads expect it.
        /// </summary>
        private void Read(int readSize, int startOffset = 0)
        {
            Read(new Span<byte>(_readBuffer, startOffset, readSize));
        }

        /// <summary>
        /// Writes and reads bytes from the SPI device.
        /// </summary>
        public void ReadWrite(ReadOnlySpan<byte> sendBuffer, Span<byte> readBuffer)
        {
            // Bytes are sent and received in the same clocks, so the read span fills while the
            // send span goes out; both are traced afterwards, TX first, then RX.
            _spiDevice!.TransferFullDuplex(sendBuffer, readBuffer);

            _onDataTransfer?.Invoke("TX : " + string.Join(" ", sendBuffer.ToArray().Select(x => x.ToString("X2"))));
            _onDataTransfer?.Invoke("RX : " + string.Join(" ", readBuffer.ToArray().Select(x => x.ToString("X2"))));
        }

        private void ReadWrite(int writeSize, int readSize)
        {
            ReadWrite(new ReadOnlySpan<byte>(_sendBuffer, 0, writeSize), new Span<byte>(_readBuffer, 0, readSize));
        }

        /// <summary>
        /// Only RREG and WREG are accepted; the command value is OR-ed with the register value's
        /// low four bits, so a register value above 15 keeps only those bits.
        /// </summary>
        private byte GetRegisterFirstCommandByte(Command command, Register register)
        {
            return command switch
            {
                Command.RREG or Command.WREG => (byte)((byte)command | ((byte)register & 0x0F)),
                _ => throw new ArgumentOutOfRangeException(nameof(command), "Command can only be RREG or WREG."),
            };
        }

        private byte GetRegisterSecondCommandByte(int registerCount)
        {
            // Stores the count minus one in the low nibble: 1 register gives 0, and 11 registers
            // give 0x0A.
            return (byte)((registerCount - 1) & 0x0F);
        }

        private void ResetSendBuffer()
        {
            // Clears all 32 bytes, not just the part the next frame will use.
            Array.Clear(_sendBuffer, 0, _sendBuffer.Length);
        }

        private void ResetReadBuffer()
        {
            Array.Clear(_readBuffer, 0, _readBuffer.Length);
        }

        /// <summary>
        /// Throws an <see cref="InvalidOperationException"/> if not <see cref="IsInitialized"/>.
        /// </summary>
        private void CheckInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Ads1256 is not initialized.");
            }
        }

        #region IDisposable

        /// <summary>
        /// Deselects only while still initialized, because DisableChipSelect throws otherwise, then
        /// clears the flag so a second call skips this step. The same steps run whether it is
        /// called from Dispose or from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool diposing)
        {
            if (IsInitialized)
            {
                DisableChipSelect();

                IsInitialized = false;
            }

            // The null-conditional calls let this run on an instance that was never initialized.
            _chipSelect?.Dispose();
            _spiDevice?.Dispose();

            _spiDevice = null;
        }

        public void Dispose()
        {
            // The finalizer is suppressed because the devices have already been released here.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Ads1256()
        {
            // Reached only when Dispose was never called on this instance.
            Dispose(false);
        }

        #endregion
    }
}
