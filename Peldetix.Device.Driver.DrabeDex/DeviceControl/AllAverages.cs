/*
 * Declares DemagStage with its two stages, and IAvgDataGrp, a contract for an averaging group that
 * can be cleared and resized and can report its buffer fill and whether the average is full.
 */
namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    [System.Diagnostics.DebuggerDisplay("RelTime_s={this.RelTime_s.ToString(\"F2\")},Iavg={Iavg.ToString(\"F4\")},IntUi_dt={IntUi_dt.ToString(\"F4\")}, It_end={It_end }")]
    public enum DemagStage
    {
        Charging_AB, DischaringBC
    }

    public interface IAvgDataGrp
    {
        void Clear();

        int AvgSize { get; set; }
        void AverageSize(int size);

        int NumOfValuesInAvgBuffer { get; }
        int NumOfValuesInDataBuffer { get; }

        bool AverageIsFull();
    }

}
