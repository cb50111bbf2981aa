using System.IO.Ports;
using System.Text;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// Test helper: the instrument's end of the serial link. Each command the driver writes (up to
/// its '\r') is answered by Answer; ReadTo hands the answer back as the port would. Unknown
/// commands get status 7 (not allowed), like the instrument.
/// </summary>
internal sealed class FakeInstrumentPort : ISerialPort2
{
    private readonly object _lock = new();
    private readonly Queue<string> _answers = new();
    private readonly StringBuilder _pending = new();

    public Func<string, string?> Answer { get; set; } = _ => null;

    /// <summary>All commands received, in order.</summary>
    public List<string> Commands { get; } = new();

    public SerialPort SerPort { get; set; } = new SerialPort();
    public string PortName { get; set; } = "fake";
    public bool IsOpen { get; private set; } = true;

    public void Settings(int baudrate, Parity parity) { }
    public void ChangeBaudRate(int baudrate) { }
    public void Open() => IsOpen = true;
    public void Close() => IsOpen = false;

    public int BytesToRead { get { lock (_lock) return _answers.Count; } }

    public void DiscardInBuffer() { lock (_lock) _answers.Clear(); }

    public int ReadByte() => -1;

    public string ReadExisting() => "";

    public string ReadTo(string value)
    {
        lock (_lock)
        {
            if (_answers.Count == 0) throw new TimeoutException();
            return _answers.Dequeue();
        }
    }

    public void Write(byte[] Data) => Write(Data, 0, Data.Length);

    public void Write(string str) => Write(Encoding.Latin1.GetBytes(str));

    public void Write(byte[] Data, int offset, int count)
    {
        lock (_lock)
        {
            for (var i = offset; i < offset + count; i++)
            {
                var c = (char)Data[i];
                if (c != '\r') { _pending.Append(c); continue; }
                var cmd = _pending.ToString();
                _pending.Clear();
                Commands.Add(cmd);
                _answers.Enqueue(Answer(cmd) ?? "\u0007");
            }
        }
    }
}
