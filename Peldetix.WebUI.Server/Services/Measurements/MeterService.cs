/*
 * Holds the current meter values under one lock and pushes them to the controlling client over the
 * hub. Activate sets up the meters and starts a 200 ms timer, which runs from the moment it is
 * subscribed. On each tick, CreateNextMeterValues compares the current values with the snapshot
 * that was last sent, and only sends when something has changed. UpdateValue only changes state
 * and leaves sending to the timer, while UpdateLabel sends at once. Deactivate stops the timer and
 * blanks the client's meters.
 */
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.WebAPI.Models;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Peldetix.WebUI.Server.Services.Measurements
{
    internal class MeterService : IMeterService
    {
        /// <summary>
        /// MeterValueDto arguments are label, value, formatted value and percentage, so each
        /// blanked meter shows the label "-", an empty text and 0 percent.
        /// </summary>
        private static readonly MeterValueDto NoValue = new MeterValueDto("-", 0, String.Empty, 0);
        private readonly IHubController _hubController;
        private readonly IObservable<long> _timer;
        private IDisposable? _sender;
        private readonly object _lockObject = new object();
        private readonly List<MeterParameter> _actualParameters = new List<MeterParameter>();
        private int _metersCount;
        /// <summary>
        /// Snapshot of the values as they were last sent; the timer compares it with _actualValues
        /// to decide whether to send.
        /// </summary>
        private List<MeterValue> _lastValues = new List<MeterValue>();
        private List<MeterValue> _actualValues = new List<MeterValue>();

        public MeterService(IHubController hubController)
        {
            _hubController = hubController;
            // Cold observable: each subscription gets its own timer, first ticking at once and
            // then every 200 ms.
            _timer = Observable.Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
        }

        #region IMeterService implementation

        public bool IsActive { get; private set; }

        public void Dispose()
        {
            _sender?.Dispose();
        }

        public void Activate(params MeterParameter[] meterParameters)
        {
            Activate(meterParameters.AsEnumerable());
        }

        public void Activate(IEnumerable<MeterParameter> meterParameters)
        {
            // Disposing first stops any earlier timer, so a second Activate replaces the meter set
            // instead of running two senders.
            _sender?.Dispose();
            lock (_lockObject)
            {
                _actualParameters.Clear();
                _actualParameters.AddRange(meterParameters);
                _actualValues = _actualParameters
                    .Select(x => x.InitialValue)
                    .ToList();
                // The snapshot starts equal to the initial values, so the timer stays silent until
                // a value actually changes.
                _lastValues = new List<MeterValue>(_actualValues);
                _metersCount = _actualParameters.Count;
                IsActive = true;
            }
            // The client first gets the full initial set under "MeterActivate"; after that, only
            // changed sets arrive as "MeterValues".
            _hubController.SendToMaster("MeterActivate", CreateMeterValues());
            _sender = _timer
                .Select(_ => CreateNextMeterValues())
                .Where(x => x != null)
                .SubscribeOn(Scheduler.Default)
                .Subscribe(x => SendActualValues(x));
        }

        public void Deactivate()
        {
            _sender?.Dispose();
            _sender = null;
            // The count is taken before the reset so that the client is sent as many blank meters
            // as were shown.
            var count = _metersCount;
            lock (_lockObject)
            {
                IsActive = false;
                _actualParameters.Clear();
                _actualValues.Clear();
                _lastValues.Clear();
                _metersCount = 0;
            }
            _hubController.SendToMaster("MeterDeactivate", Enumerable.Repeat(NoValue, count).ToList());
        }

        public void UpdateLabel(int index, string newLabel)
        {
            lock (_lockObject)
            {
                // The lock is re-entrant, so calling the other overload, which locks again, does
                // not block; the current value is kept and only the label changes.
                UpdateLabel(index, newLabel, _actualValues[index].Value);
            }
        }

        public void UpdateLabel(int index, string newLabel, double newValue)
        {
            if (!IsActive)
                return;
            lock (_lockObject)
            {
                // Replacing the whole entry updates both label and value; the index must be within
                // the meter count, or the list throws.
                _actualValues[index] = new MeterValue(newLabel, newValue);
            }
            _hubController.SendToMaster("MeterValues", CreateMeterValues());
        }

        public void UpdateValue(int index, double value)
        {
            if (!IsActive)
                return;

            lock (_lockObject)
            {
                // Only Value changes, and the label is kept; there is no send here, because the
                // next timer tick sees the difference from the snapshot.
                _actualValues[index] = _actualValues[index] with
                {
                    Value = Normalize(value, _actualParameters[index].CanBeNegative),
                };
            }
        }

        public void UpdateValues(IEnumerable<double> values)
        {
            if (!IsActive)
                return;
            // An array is used as it is; any other sequence is copied once so that it can be
            // counted and indexed.
            var valuesArray = values as double[] ?? values.ToArray();
            lock (_lockObject)
            {
                // Exactly one value per meter is required; for 3 meters, passing 2 values throws
                // and nothing is updated.
                if (valuesArray.Length != _metersCount)
                {
                    throw new ArgumentException("Invalid new meter values count.");
                }
                for (int i = 0; i < _metersCount; i++)
                {
                    UpdateValue(i, valuesArray[i]);
                }
            }
        }

        #endregion IMeterService implementation

        private List<MeterValueDto>? CreateNextMeterValues()
        {
            lock (_lockObject)
            {
                for (int i = 0; i < _metersCount; i++)
                {
                    // Equals is a value comparison of label and value, so writing the same value
                    // again causes no send.
                    if (!_lastValues[i].Equals(_actualValues[i]))
                    {
                        return CreateMeterValues();
                    }
                }
                return null;
            }
        }

        private List<MeterValueDto> CreateMeterValues()
        {
            lock (_lockObject)
            {
                var result = new List<MeterValueDto>();
                for (int i = 0; i < _metersCount; i++)
                {
                    var parameter = _actualParameters[i];
                    // Inactive meters report NaN, so they also get "-" as text and 0 percent.
                    var value = parameter.IsActive ? _actualValues[i].Value : double.NaN;
                    var formattedValue = parameter.IsActive ? parameter.ValueFormatter(value) : "-";
                    var meterValue = new MeterValueDto(_actualValues[i].Label, value, formattedValue, CalculateMeterPercentage(value, parameter.TargetValue));
                    result.Add(meterValue);
                }
                // Every send records the values just sent as the new snapshot, whether it comes
                // from the timer, a label update or activation.
                _lastValues = new List<MeterValue>(_actualValues);
                return result;
            }
        }

        private void SendActualValues(List<MeterValueDto> actualValues)
        {
            _hubController.SendToMaster("MeterValues", actualValues);
        }

        private static double Normalize(double value, bool canBeNegative)
        {
            // NaN and zero pass through unchanged; for a meter that can't be negative, -3 becomes
            // 0, while 2.5 stays 2.5.
            if (double.IsNaN(value) || value == 0)
                return value;
            if (!canBeNegative)
            {
                return Math.Max(0, value);
            }
            return value;
        }

        private static double CalculateMeterPercentage(double actualValue, double targetValue)
        {
            // A zero or NaN on either side gives 0, which also avoids dividing by zero.
            if (targetValue == 0 || actualValue == 0 || double.IsNaN(targetValue) || double.IsNaN(actualValue))
            {
                return 0d;
            }
            var value = actualValue / targetValue;
            // The ratio is kept between 2% and 115%: 5 of 10 gives 0.5, 0.1 of 10 gives 0.02
            // instead of 0.01, and 20 of 10 gives 1.15 instead of 2.
            return Math.Clamp(value, 0.02, 1.15);
        }
    }
}
