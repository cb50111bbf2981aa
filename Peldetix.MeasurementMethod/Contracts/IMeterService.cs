/*
 * The live meters a running method shows on the client: activate a set of meters, update their
 * values and labels, deactivate them.
 */
namespace Peldetix.MeasurementMethod.Contracts;

public interface IMeterService : IDisposable
{
    bool IsActive { get; }

    void Activate(params MeterParameter[] meterParameters);

    void Activate(IEnumerable<MeterParameter> meterParameters);

    void Deactivate();

    void UpdateLabel(int index, string newLabel);

    void UpdateLabel(int index, string newLabel, double newValue);

    void UpdateValue(int index, double value);

    void UpdateValues(IEnumerable<double> values);
}
