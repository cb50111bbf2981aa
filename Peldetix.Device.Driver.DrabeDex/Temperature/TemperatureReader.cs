/*
 * Samples five thermistor channels on a background timer, turns each reading into temperatures and
 * keeps the latest set behind a reader-writer lock. Start or Observe builds one shared subject fed
 * by an Rx timer. Each tick calls Read, which gets raw values from the sensor (only on Linux),
 * fires the raw-value and unfiltered-temperature events on the thread pool, then moves each
 * channel's filtered value on from the stored one. One cancellation source ends the stream: its
 * registered callback completes the subject, disposes the timer and resets the stored values to
 * NaN.
 */
using System;
using System.Linq;
using System.Threading;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Peldetix.Device.Driver.Lib.Ads1256;
using Peldetix.Device.Driver.Lib.Misc;
using System.Runtime.InteropServices;

namespace Peldetix.Device.Driver.DrabeDex.Temperature
{
    public class TemperatureReader : IDisposable
    {
        /// <summary>
        /// Length of every values array produced here, including the NaN defaults.
        /// </summary>
        public const int TemperatureCount = 5;

        private const double DefaultNtcAverageWeight = 0.2;

        private readonly NTC _ntcConverter = new NTC(NTC.eNTC.Thermistor, DefaultNtcAverageWeight);

        /// <summary>
        /// Guards _lastTemperatures, which the timer thread writes and any caller may read through
        /// GetLastTemperatures.
        /// </summary>
        private readonly ReaderWriterLockSlim _lastTemperaturesLock = new ReaderWriterLockSlim();

        private TemperatureValues _lastTemperatures = GetDefaultTemperatures();

        /// <summary>
        /// Private, so Instance is the only object and all callers share one sensor and one stream.
        /// </summary>
        private TemperatureReader() { }

        public bool IsRunning { get; private set; }

        public static TemperatureReader Instance { get; } = new TemperatureReader();

        public event EventHandler<TemperatureValues> TemperaturesValuesRaised;

        public event EventHandler<TemperatureValues> RawTemperaturesRaised;

        public event EventHandler<RawValues> RawValuesRaised;

        public event EventHandler<string> SensorDebugDataRaised;

        private Subject<TemperatureValues> _subject;
        
        private CancellationTokenSource _cancelSource;

        private TemperatureSensor _temperatureSensor;


        public void Initialize()
        {
            // Returns early once a sensor exists, so calls from both Initialize and
            // CreateObservable create only one.
            if (_temperatureSensor != null) return;
            
            // On other platforms no sensor is created and ReadAll supplies NaN values instead.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                _temperatureSensor = new TemperatureSensor(OnSensorData);
                if (!_temperatureSensor.IsInitialized) _temperatureSensor.Initialize();
            }
        }

        public void Uninitialize()
        {
            // Stopping first ends the timer before the sensor is disposed and cleared.
            Stop();
            _temperatureSensor?.Dispose();
            _temperatureSensor = null;
        }

        public IObservable<TemperatureValues> Observe(CancellationToken token, TimeSpan interval)
        {
            // Reuses an existing source so observers share one stream; cancelling any caller's
            // token cancels that shared source and ends the stream for every subscriber.
            _cancelSource = _cancelSource ?? new CancellationTokenSource();
            var cancelSource = _cancelSource;
            CreateObservable(cancelSource.Token, interval);
            var subject = _subject;
            token.Register(source => { ((CancellationTokenSource)source).Cancel(); }, cancelSource);

            return subject.AsObservable();
        }

        private void CreateObservable(CancellationToken token, TimeSpan interval)
        {
            // A running stream is reused as is, so the interval and filter weight stay those of
            // its first creation.
            if (_subject != null) return;

            // Ensures a sensor exists before the first tick. The weight below is clamped to
            // 0.1–1.0: 1 s gives 0.2, 0.25 s gives 0.05 raised to 0.1, 10 s gives 2 cut to 1.0.
            Initialize();

            //add a bit of NTC temperature sensor filtering, more for quicker sample rates
            _ntcConverter.AverageWeight = Math.Min(1.0, Math.Max(0.1, DefaultNtcAverageWeight * interval.TotalSeconds));

            _subject = new Subject<TemperatureValues>();
            var source = _cancelSource;

            // Reads run on one named background thread, so they neither block callers nor keep the
            // process alive.
            var scheduler = new NewThreadScheduler(ts => new Thread(ts) { Name = "TempReader", IsBackground = true });

            //note: timer will execute infinitely until the token is cancelled.
            var timer = Observable.Timer(TimeSpan.Zero, interval, scheduler)
                .Select(x => Read())
                .Do(args =>
                {
                    // Handlers run on the thread pool so a slow subscriber does not delay the next
                    // tick; handlers not yet started are skipped once the token is cancelled.
                    if (TemperaturesValuesRaised != null)
                    {
                        _ = System.Threading.Tasks.Task.Run(() => TemperaturesValuesRaised?.Invoke(this, args), token);
                    }
                })
                .Finally(() => source?.Cancel())
                .Subscribe(_subject);

            IsRunning = true;
            // Teardown completes and drops the subject, disposes the timer, clears the source and
            // resets stored temperatures to NaN, so the next Start or Observe builds a fresh
            // stream.
            token.Register(() =>
            {
                _subject.OnCompleted();
                _subject = null;
                IsRunning = false;
                timer.Dispose();
                _cancelSource = null;
                ResetLastTemperatures();
            });
        }
        
        public void Start(double rateInSeconds = 1)
        {
            // A second Start is ignored even with a different rate; call Stop first to change it.
            if (IsRunning) return;
            _cancelSource = _cancelSource ?? new CancellationTokenSource();
            CreateObservable(_cancelSource.Token, TimeSpan.FromSeconds(rateInSeconds));
        }

        public void Stop()
        {
            if (!IsRunning) return;
            // Cancelling runs the teardown registered in CreateObservable.
            _cancelSource.Cancel();
            _cancelSource = null;
        }

        private TemperatureValues Read()
        {
            ReadAll(out double referenceRawValue, out double[] temperatureRawValues);
            var temperatureTime = DateTimeOffset.Now;

            if (RawValuesRaised != null)
            {
                _ = System.Threading.Tasks.Task.Run(() => RawValuesRaised?.Invoke(this, new RawValues(referenceRawValue, temperatureRawValues, temperatureTime)));
            }

            if (RawTemperaturesRaised != null)
            {
                var rawTemperatures = temperatureRawValues.Select(x =>
                {
                    // Each channel reading is divided by the reference reading; without a sensor
                    // the reference is NaN, so every ratio is NaN.
                    double temperature = x / referenceRawValue;
                    return _ntcConverter.CalcInterp(temperature);
                }).ToArray();

                //fire and forget event
                _ = System.Threading.Tasks.Task.Run(() => RawTemperaturesRaised?.Invoke(this, new TemperatureValues(rawTemperatures, temperatureTime)));
            }


            // The previous filtered values seed each channel, so filtering carries over between
            // ticks and starts again from NaN after a reset.
            var lastTemperatures = GetLastTemperatures();
            var newTemperatureValues = new TemperatureValues(
                temperatureRawValues.Select((rawValue, index) =>
                {
                    double temperature = rawValue / referenceRawValue;
                    double currentTemperature = lastTemperatures.Temperatures[index];
                    // CalcTemperature updates currentTemperature in place from the prior value and
                    // the new ratio.
                    _ntcConverter.CalcTemperature(ref currentTemperature, temperature);
                    return currentTemperature;

                }).ToArray(), temperatureTime);

            // Stored before returning while running, so GetLastTemperatures matches what subscribers receive.
            _lastTemperaturesLock.EnterWriteLock();
            try
            {
                if (IsRunning) _lastTemperatures = newTemperatureValues;
            }
            finally
            {
                _lastTemperaturesLock.ExitWriteLock();
            }

            return newTemperatureValues;
        }

        private void ReadAll(out double referenceRaw, out double[] temperatureRaw)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                temperatureRaw = _temperatureSensor.ReadTemperatureRawValues();
                referenceRaw = _temperatureSensor.ReadReferenceRawValue();
            }
            else
            {
                //no sensor on this platform, just use defaults
                temperatureRaw = GetDefaultTemperatureValues();
                // With this reference, the ratios computed in Read are NaN too.
                referenceRaw = double.NaN;
            }
        }

        private void OnSensorData(string data)
        {
            // Debug text from the sensor goes out on the thread pool and is dropped when nobody
            // subscribes.
            if (SensorDebugDataRaised != null)
            {
                _ = System.Threading.Tasks.Task.Run(() => SensorDebugDataRaised?.Invoke(this, data));
            }
        }

        /// <summary>
        /// Retrieve the last read temperature values. If no values can be read returns with default values
        /// (NaN) since init or unrecovered sensor disconnection.
        /// </summary>
        /// <returns></returns>
        public TemperatureValues GetLastTemperatures()
        {
            _lastTemperaturesLock.EnterReadLock();
            try
            {
                // SetLastTemperatures replaces the whole reference, so a reader gets one complete
                // set from a single tick.
                return _lastTemperatures;
            }
            finally
            {
                _lastTemperaturesLock.ExitReadLock();
            }
        }

        private void SetLastTemperatures(TemperatureValues newTemperatureValues)
        {
            _lastTemperaturesLock.EnterWriteLock();
            try
            {
                _lastTemperatures = newTemperatureValues;
            }
            finally
            {
                _lastTemperaturesLock.ExitWriteLock();
            }
        }

        private void ResetLastTemperatures()
        {
            // Called from the stream teardown so stale readings are not reported after stopping.
            this.SetLastTemperatures(GetDefaultTemperatures());
        }

        private static TemperatureValues GetDefaultTemperatures()
        {
            return new TemperatureValues(GetDefaultTemperatureValues(), DateTimeOffset.Now);
        }

        private static double[] GetDefaultTemperatureValues()
        {
            return Enumerable.Repeat(double.NaN, TemperatureReader.TemperatureCount).ToArray();
        }

        protected virtual void Dispose(bool diposing)
        {
            // Stops the stream and releases the sensor before the lock is disposed.
            Uninitialize();

            _lastTemperaturesLock?.Dispose();

            GC.SuppressFinalize(this);
        }

        public void Dispose() => Dispose(true);

        ~TemperatureReader() => Dispose(false);
    }
}
