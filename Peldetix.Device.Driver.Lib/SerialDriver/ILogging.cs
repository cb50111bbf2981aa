namespace Peldetix.Device.Driver.Lib.SerialDriver;

/// <summary>
/// One sink of the communication log (text file, binary file, event), fed by <see cref="Logging"/>.
/// </summary>
public interface ILogging
{
    bool Enabled { get; set; }

    void LogCommand(string Data);

    void LogRespond(RYI_Responds resp, string Msg);

    void LogBufferFlush();
}
