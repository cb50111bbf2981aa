/*
 * Drives a single output line through a GpioController that exists only while the line is open. A
 * pin first gets a chip and line number, either directly or by looking up a line name. Open then
 * creates the controller, makes the line an output and writes OpenValue, and Close writes
 * CloseValue and releases the controller. The write and read methods throw unless both steps have
 * happened, and disposal or finalization runs Close.
 */
using System;
using System.Device.Gpio;

namespace Peldetix.Device.Driver.Lib.Gpio
{
    public class GpioOutputPin : IDisposable
    {
        #region Logging
        private static readonly NLog.ILogger Log = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Non-null only between a successful Open and Close; each Open builds a fresh controller
        /// bound to GpioChip.
        /// </summary>
        private GpioController _controller;

        public int GpioChip { get; private set; }
        public int Pin { get; private set; }
        /// <summary>
        /// Written once, as the line becomes an output, so the pin starts at a known level; a
        /// change after Open takes effect only on the next Open.
        /// </summary>
        public PinValue OpenValue { get; set; } = PinValue.High;
        /// <summary>
        /// Written just before the line is released in Close.
        /// </summary>
        public PinValue CloseValue { get; set; } = PinValue.High;

        public bool IsOpen { get; private set; }
        public bool IsInitialized { get; private set; }

        public GpioOutputPin()
        {
        }

        public GpioOutputPin(int gpioChip, int pin)
        {
            Initialize(gpioChip, pin);
        }

        /// <summary>
        /// Only records the numbers; nothing touches hardware until Open.
        /// </summary>
        public void Initialize(int gpioChip, int pin)
        {
            GpioChip = gpioChip;
            Pin = pin;

            IsInitialized = true;
        }

        /// <summary>
        /// Returns false when no line has this name, leaving the chip and line numbers as they
        /// were; otherwise initializes with the chip and line the lookup reports.
        /// </summary>
        public bool Initialize(string pinName)
        {
            if(!Libgpiod.FindLine(pinName, out var chip, out var pin))
            {
                if (Log.IsWarnEnabled) Log.Warn($"GPIO pin with name '{pinName}' not found.");
                return false;
            }

            Initialize(chip, pin);

            return true;
        }

        public bool Open()
        {
            if(!IsInitialized)
            {
                throw new InvalidOperationException("GPIO Pin is not initialized.");
            }

            // Repeated opens do nothing, so the controller and level from the first call stay in
            // place.
            if (IsOpen) return true;

            try
            {
                _controller = new GpioController(new System.Device.Gpio.Drivers.LibGpiodDriver(GpioChip));
                _controller.OpenPin(Pin, PinMode.Output);
                _controller.Write(Pin, OpenValue);

                IsOpen = true;

                if (Log.IsDebugEnabled) Log.Debug($"GPIO pin {GpioChip}/{Pin} opened.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Unable to open GPIO pin {GpioChip}/{Pin}: {ex.Message}");
                _controller?.Dispose();
                _controller = null;
                // Errors are logged and rethrown, so a failed open never returns false.
                throw;
            }

            return IsOpen;
        }

        public bool Close()
        {
            // Closing a pin that was never opened succeeds without touching hardware.
            if (!IsOpen) return true;

            try
            {
                // Written before ClosePin, so the level is set while the line is still held.
                _controller.Write(Pin, CloseValue);

                _controller.ClosePin(Pin);
                _controller.Dispose();
                _controller = null;

                IsOpen = false;

                if (Log.IsDebugEnabled) Log.Debug($"GPIO pin {GpioChip}/{Pin} closed.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Unable to close GPIO pin {GpioChip}/{Pin}: {ex.Message}");
                throw;
            }

            return !IsOpen;
        }

        public void SetPinLow()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("GPIO Pin is not initialized.");
            }

            if (!IsOpen)
            {
                throw new InvalidOperationException("GPIO Pin is not open.");
            }

            _controller.Write(Pin, PinValue.Low);
        }

        public void SetPinHigh()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("GPIO Pin is not initialized.");
            }

            if (!IsOpen)
            {
                throw new InvalidOperationException("GPIO Pin is not open.");
            }

            _controller.Write(Pin, PinValue.High);
        }

        /// <summary>
        /// Reads the level back through the same controller that drives the line.
        /// </summary>
        public PinValue ReadPin()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("GPIO Pin is not initialized.");
            }

            if (!IsOpen)
            {
                throw new InvalidOperationException("GPIO Pin is not open.");
            }

            return _controller.Read(Pin);
        }

        /// <summary>
        /// Close failures are swallowed here, so disposal, including from the finalizer, never
        /// throws; the controller is still disposed if Close did not get that far.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                Close();
            }
            catch(Exception) { }

            _controller?.Dispose();
            _controller = null;
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        ~GpioOutputPin()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }
    }
}
