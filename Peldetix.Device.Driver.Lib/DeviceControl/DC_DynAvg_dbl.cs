namespace Peldetix.Device.Driver.Lib.DeviceControl;

public class DC_DynAvg_dbl
{

    public DC_DynAvg_dbl(double weight)
    {
        Weight = weight;
        Value = double.NaN;
    }

    public DC_DynAvg_dbl() : this(1)
    {
    }

    public double Value; //keine dyn eigenschaft -> kein BindingAttribut

    public double Weight { get; set; }

    /// <summary>
    /// Anwendung: Meist für DM mit normierung (Zu Schlange/1ppm/0...10000ppm)
    /// </summary>
    public double Average(double val)
    {
        if (double.IsNaN(Value))
            Value = val;
        else
            Value += (Weight * (val - Value));

        return Value;
    }

    /// <summary>
    /// Für allgemeine Anwendungen mit Gewichtung, z.B. halbe Pulsabstände
    /// </summary>
    public double Average(double val, double weight)
    {
        if (double.IsNaN(Value))
            Value = val;
        else
            Value += (weight * (val - Value));

        return Value;
    }

    public void Clear()
    {
        Value = double.NaN;
    }
}
