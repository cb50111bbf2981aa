namespace Peldetix.Device.Driver.Lib.DeviceControl;

public class DC_DynAvg_flt
{

    public DC_DynAvg_flt(float weight)
    {
        Weight = weight;
        Value = float.NaN;
    }

    public DC_DynAvg_flt() : this(1)
    {
    }

    public float Value; //keine dyn eigenschaft -> kein BindingAttribut

    public float Weight { get; set; }

    /// <summary>
    /// Anwendung: Meist für DM mit normierung (Zu Schlange/1ppm/0...10000ppm)
    /// </summary>
    public float Average(float val)
    {
        if (float.IsNaN(Value))
            Value = val;
        else
            Value += (Weight * (val - Value));

        return Value;
    }

    public void Clear()
    {
        Value = float.NaN;
    }
}
