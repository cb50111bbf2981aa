using System.IO.Ports;

namespace Peldetix.Device.Driver.Lib.SerialDriver;

/// <summary>
/// Public surface of <see cref="SerialPortAsync"/>, as RYI_SerialDriver and the device probe use it.
/// </summary>
public interface ISerialPort2
{
    SerialPort SerPort { get; set; }

    string PortName { get; set; }

    void Settings(int baudrate, Parity parity);

    void ChangeBaudRate(int baudrate);

    void Open();

    void Close();

    bool IsOpen { get; }

    int ReadByte();

    string ReadTo(string value);

    string ReadExisting();

    int BytesToRead { get; }

    void DiscardInBuffer();

    void Write(byte[] Data);

    void Write(byte[] Data, int offset, int count);

    void Write(string str);
}
