/*
 * Runs command/response traffic with a device over a serial line and logs that traffic.
 * RYI_SerialDriver sends CR-terminated commands through an ISerialPort2, reads the reply up to CR
 * and classifies it as an RYI_Responds state. After a read timeout or exception it resynchronises
 * the line with a fixed sync command. Unsuppressed commands and replies go to the static Logging
 * class, which passes them to every registered ILogging sink: a text file sink, a binary file sink
 * and a text sink that raises formatted lines as events for a callback. File sinks buffer in
 * memory until a 5-second timer writes the buffers out, and nothing is recorded before
 * StartLogging enables the sinks.
 */
namespace Peldetix.Device.Driver.Lib.SerialDriver;

using System;
using System.Collections.Generic;
using System.Device.Gpio;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

public class Logging
{
    /// <summary>
    /// Current text file sink; replaced whenever StartLogging receives a text file name.
    /// </summary>
    public static LoggingText LogText;
    public static LoggingTextEvent LogTextEvent;
    public static LoggingBinary LogBinary;

    public static event EventHandler<string> LogDataEvent;

    /// <summary>
    /// Created stopped; StartLogging starts it with a 5000 ms period and StopLogging stops it. Its
    /// callback runs on a thread-pool thread, which is why the sinks guard their buffers with
    /// LogLock.
    /// </summary>
    private static readonly Timer tmr = new Timer(LogBufferFlush, null, Timeout.Infinite, Timeout.Infinite);

    /// <summary>
    /// Every Log call is forwarded to each entry in list order.
    /// </summary>
    public static List<ILogging> LogAll = new List<ILogging>();

    public static bool _Enabled = false;

    /// <summary>
    /// Setting the property propagates to every registered sink and overrides the Enabled = false
    /// that LoggingConfig leaves on new sinks.
    /// </summary>
    public static bool Enabled { get => _Enabled; set { _Enabled = value; LogAll.ForEach(l => l.Enabled = value); } }

    public static void StartLogging(string _LogFileRootDirectory, string _LogFileDirectory, string _LogFileComData, string _LogfileBin, Action<string> actLog)
    {
        // File sinks are replaced only when a name is given; otherwise the sink from an earlier
        // call stays active.
        if (!string.IsNullOrEmpty(_LogFileComData))
        {
            // The old sink is removed before being replaced; on the first call Remove(null) just
            // returns false.
            LogAll.Remove(LogText); LogText = null;
            LogText = new LoggingText(_LogFileComData, _LogFileDirectory, _LogFileRootDirectory)
            {
                ShowRelTime = true
            };
            LogAll.Add(LogText);
        }

        // The event sink is created only once, so actLog is subscribed only on the first call, and
        // actLog values passed on later calls are not used.
        if (LogTextEvent == null)
        {
            LogTextEvent = new LoggingTextEvent()
            {
                ShowRelTime = true
            };
            // Chains the sink's event to the static LogDataEvent, which then reaches actLog.
            LogTextEvent.LogDataEvent += (s, e) =>
            {
                LogDataEvent?.Invoke(s, e);
            };
            LogDataEvent += (_, e) =>
            {
                actLog(e);
            };

            LogAll.Add(LogTextEvent);
        }

        if (!string.IsNullOrEmpty(_LogfileBin))
        {
            LogAll.Remove(LogBinary); LogBinary = null;
            LogBinary = new LoggingBinary(_LogfileBin, _LogFileDirectory, _LogFileRootDirectory);
            LogAll.Add(LogBinary);
        }

        // Sinks must be enabled before the banner lines below, because disabled sinks drop
        // everything.
        Enabled = true;
        // In a text sink each AppendText writes out the entry still pending from the previous
        // call, so the banner itself appears only once the next command or reply arrives.
        AppendText("\r");
        AppendText("\r");
        AppendText($"Start new Logging {DateTime.Now} \r\n");
        tmr.Change(5000, 5000);
    }

    public static void StopLogging()
    {
        // The order matters: the final flush must run before the sinks are disabled, because
        // LogBufferFlush returns immediately on a disabled sink.
        tmr.Change(Timeout.Infinite, Timeout.Infinite);
        LogBufferFlush(null);
        Enabled = false;
    }

    public static void LogRespond(RYI_Responds resp, string Msg)
    {
        // 0x7F characters are replaced with '?' before any sink sees the message.
        LogAll.ForEach(l => l.LogRespond(resp, Msg.Replace('\x7F', '?')));
    }

    public static void LogCommand(string Data)
    {
        foreach (var l in LogAll)
        {
            l.LogCommand(Data);
        }
    }

    public static void LogBufferFlush(object o)
    {
        LogAll.ForEach(l => l.LogBufferFlush());
    }

    public static void AppendText(string Text)
    {
        LogCommand(Text);
    }
}

/// <summary>
/// Holds the file location and an in-memory buffer that LogBufferFlush appends to the log file.
/// </summary>
public abstract class LoggingBase : ILogging
{
    private bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public string LogFile;

    public string LogFileDirectory;

    public string LogFileRootDirectory;

    public StringBuilder LogBuffer = new (1024);

    /// <summary>
    /// Set during a flush so that an overlapping call, such as a timer tick while StopLogging
    /// flushes, returns instead of writing at the same time.
    /// </summary>
    private bool MutEx;

    protected readonly object LogLock = new object();

    public abstract void LogCommand(string Data);

    public abstract void LogRespond(RYI_Responds resp, string Msg);

    /// <summary>
    /// Creates LogFileDirectory only when the root directory exists. It leaves Enabled false,
    /// except when directory creation throws, because the early return then skips that assignment.
    /// </summary>
    public void LoggingConfig(string _LogFile, string _LogFileDirectory, string _LogFileRootDirectory)
    {
        LogFile = _LogFile;
        LogFileDirectory = _LogFileDirectory;
        LogFileRootDirectory = _LogFileRootDirectory;

        if (Directory.Exists(LogFileRootDirectory))
        {
            try
            {
                if (!Directory.Exists(LogFileDirectory))
                {
                    Directory.CreateDirectory(LogFileDirectory);
                }
            }
            catch
            {
                return;
            }
        }

        Enabled = false;
    }

    protected LoggingBase()
    {
    }

    public void LogBufferFlush()
    {
        if (!Enabled)
        {
            return;
        }

        // Without a target directory, buffered text is discarded so the buffer cannot keep
        // growing.
        if (!Directory.Exists(LogFileDirectory))
        {
            lock (LogLock) { LogBuffer.Clear(); }
            return;
        }

        if (LogBuffer.Length == 0)
        {
            return;
        }

        if (MutEx)
        {
            return;
        }

        MutEx = true;

        try
        {
            StringBuilder sb;
            // Swaps in a fresh buffer under the lock, so writers keep appending while the old
            // content is written outside the lock.
            lock (LogLock)
            {
                sb = LogBuffer;
                LogBuffer = new StringBuilder();
            }
            // With no file name, the swapped-out content is dropped.
            if (!string.IsNullOrEmpty(LogFile))
            {
                using StreamWriter sw = new StreamWriter(Path.Combine(LogFileDirectory, LogFile), true);
                sw.Write(sb.ToString());
            }
        }
        catch (Exception e)
        {
            // Write errors are swallowed, and that batch of text is lost.
            _ = e.Message;
        }

        MutEx = false;
    }
}

/// <summary>
/// Records command and reply text unformatted, with each reply followed by its response Code as a
/// single char.
/// </summary>
public class LoggingBinary : LoggingBase, ILogging
{
    public LoggingBinary(string _LogFile, string _LogFileDirectory, string _LogFileRootDirectory)
    {
        LoggingConfig(_LogFile, _LogFileDirectory, _LogFileRootDirectory);
    }

    public override void LogCommand(string Data)
    {
        if (!Enabled)
        {
            return;
        }

        lock (LogLock) { LogBuffer.Append(Data); }
    }

    public override void LogRespond(RYI_Responds resp, string Msg)
    {
        if (!Enabled)
        {
            return;
        }

        lock (LogLock)
        {
            LogBuffer.Append(Msg);
            LogBuffer.Append((char)resp.Code);
        }
    }
}

/// <summary>
/// Joins each command and its reply into one line: optional elapsed seconds, the command padded to
/// 40, then the reply padded to 40 followed by the response name.
/// </summary>
public class LoggingText : LoggingBase, ILogging
{
    /// <summary>
    /// Environment.TickCount at construction; the basis of the relative time column.
    /// </summary>
    public int StartTicks;

    public bool ShowRelTime = false;

    public string Command = "";

    public string Resp = "";

    public LoggingText(string _LogFile, string _LogFileDirectory, string _LogFileRootDirectory)
    {
        StartTicks = Environment.TickCount;
        LoggingConfig(_LogFile, _LogFileDirectory, _LogFileRootDirectory);
    }

    public virtual void SendCommand(string s)
    {
        // New lines are dropped while the buffer holds more than 10000 chars, until the next flush
        // swaps it out.
        if (LogBuffer.Length > 10000)
        {
            return;
        }

        lock (LogLock) { LogBuffer.AppendLine(s); }
    }

    public void NewCommand()
    {
        // Nothing pending means nothing is written.
        if (string.IsNullOrEmpty(Command) && string.IsNullOrEmpty(Resp))
        {
            return;
        }

        string TimeInfo = "";
        if (ShowRelTime)
        {
            // For example, 12345 ms after construction gives "12.345, ".
            TimeInfo = string.Format("{0:F3}, ", (Environment.TickCount - StartTicks) * 0.001);
        }

        SendCommand(string.Format("{0}{1} {2}", TimeInfo, Command.PadRight(40), Resp));
        Command = "";
        Resp = "";
    }

    public override void LogCommand(string Data)
    {
        if (!Enabled)
        {
            return;
        }

        // A command still waiting for its reply is written alone before the new one replaces it.
        if (!string.IsNullOrEmpty(Command)) { NewCommand(); }

        // CR and LF are shown as \r and \n so an entry stays on one line; for example, "ABC\r"
        // becomes the 5-char text ABC\r, padded to 16 plus a space.
        Command = string.Format("{0} ", Data.Replace("\r", "\\r").Replace("\n", "\\n").PadRight(16));
    }

    public override void LogRespond(RYI_Responds resp, string Msg)
    {
        if (!Enabled)
        {
            return;
        }

        // Writes the line immediately, so a reply that arrives without a command still produces a
        // line with an empty command column.
        Resp = string.Format("{0} {1}", Msg.PadRight(40), resp.Name);
        // Response auch ohne Command
        NewCommand();
    }
}

/// <summary>
/// With null paths this sink never writes a file; its lines go out as LogDataEvent, and its flush
/// only clears an empty buffer.
/// </summary>
public class LoggingTextEvent : LoggingText
{
    public event EventHandler<string> LogDataEvent;

    public LoggingTextEvent()
        : base(null, null, null)
    {
    }

    /// <summary>
    /// Raises the line directly, bypassing both the buffer and the 10000-char limit.
    /// </summary>
    public override void SendCommand(string s)
    {
        LogDataEvent?.Invoke(this, s);
    }
}

/// <summary>
/// Abstraction of system Serial Port.
/// </summary>
public class RYI_SerialDriver
{
    /// <summary>
    /// SerPort.SerPort is the underlying SerialPort, which the driver uses directly for timeouts,
    /// buffer discards and sync writes.
    /// </summary>
    public ISerialPort2 SerPort;

    private const byte ParityByte = 254;
    /// <summary>
    /// The char with code 254, the same value as ParityByte; replies that contain it are classified
    /// as parity errors.
    /// </summary>
    private const char ParityChar = 'þ';

    public int TIMEOUT { get; set; }

    public bool CheckThreadDomain;

    /// <summary>
    /// Scratch buffer that SendCmd reuses for commands of up to 128 chars; longer commands get a
    /// new array.
    /// </summary>
    private readonly byte[] Buffer = new byte[128];

    /// <summary>
    /// Set by ExecCmdLock for the duration of one command/reply exchange.
    /// </summary>
    private bool block = false;

    /// <summary>
    /// Aktulles Kommando.
    /// </summary>
    private string ActCmd;
    private readonly byte[] wSyncCmd1 = { (byte)'w', (byte)'S', (byte)'y', (byte)'n', (byte)'c', (byte)'1', 13 };

    /// <summary>
    /// Initializes a new instance of the <see cref="RYI_SerialDriver"/> class.
    /// </summary>
    /// <param name="_ser">Instance of serial Port.</param>
    /// <param name="Timeout">Timeout.</param>
    public RYI_SerialDriver(ISerialPort2 _ser, int Timeout)
    {
        SerPort = _ser;

        // Bytes received with a parity error are replaced by ParityByte.
        SerPort.SerPort.ParityReplace = ParityByte;
        TIMEOUT = Timeout;
    }

    public void Open()
    {
        SerPort.Open();
    }

    public void Close()
    {
        SerPort.Close();
    }

    /// <summary>
    /// Sends a command terminated with <CR></CR>.
    /// </summary>
    /// <param name="Cmd">Command - String.</param>
    /// <param name="NoLog">If <c>true</c> the command will not logged.</param>
    /// <param name="DeleteBuffer">If <c>true</c> the input buffer will be cleared.</param>
    public void SendCmd(string Cmd, bool NoLog = false, bool DeleteBuffer = false)
    {
        if (string.IsNullOrEmpty(Cmd))
        {
            return;
        }

        try
        {
            if (DeleteBuffer)
            {
                SerPort.DiscardInBuffer();
            }

            // Appends CR, so "ABC" is sent as 4 bytes.
            if (Cmd.Length > 0 && !Cmd.EndsWith("\r"))
            {
                Cmd += "\r";
            }

            // With the port closed, nothing is sent or logged and no error is reported.
            if (SerPort.IsOpen)
            {
                if (!NoLog)
                {
                    Logging.LogCommand(Cmd);
                }

                // Each char becomes its low byte, and any char of 256 or above is sent as 255.
                byte[] buf = Cmd.Length <= Buffer.Length ? Buffer : new byte[Cmd.Length];
                for (int i = 0; i < Cmd.Length; i++)
                {
                    byte b = (Cmd[i] < 256) ? (byte)Cmd[i] : (byte)255;
                    buf[i] = b;
                }

                // Only Cmd.Length bytes are written, so leftovers from a longer earlier command in
                // the shared Buffer are not sent.
                SerPort.Write(buf, 0, Cmd.Length);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Execute a command and trys to parse the response.
    /// </summary>
    /// <param name="Cmd">Command.</param>
    /// <param name="Resp">ouput value is array of string. Paramaters are seperated by ",".</param>
    /// <param name="TimeOut">Timeout. If zero Default TimeOut.</param>
    /// <returns>Response and error state.</returns>
    /// <exception cref="NotSupportedException">In case of recursive call.</exception>
    public RYI_Responds ExecCmdPara(string Cmd, out string[] Resp, int TimeOut = 0)
    {
        RYI_Responds ret = ExecCmd(Cmd, out string Answer, TimeOut, false);
        // "1,2,3" yields three strings; an empty answer yields a single empty element.
        Resp = Answer.Split(',');
        return ret;
    }

    /// <summary>
    /// Execute a command and gives value back.
    /// </summary>
    /// <param name="Cmd">Command.</param>
    /// <returns>Response and error state.</returns>
    /// <exception cref="NotSupportedException">In case of recursive call.</exception>
    public RYI_Responds ExecCmd(string Cmd)
    {
        return ExecCmd(Cmd, out _);
    }

    /// <summary>
    /// Execute a command and gives the answer back.
    /// </summary>
    /// <param name="Cmd">Command.</param>
    /// <param name="Answer">ouput value is stripped reponse string from bauser - Driver.</param>
    /// <param name="TimeOut">Timeout. If zero Default TimeOut.</param>
    /// <param name="SuppressLog">Do not log. This improves performance.</param>
    /// <param name="ReSendIfError">If the response is cRYI_Error the command is sent once more.</param>
    /// <param name="blindRcv">If <c>true</c> unread input is discarded before the command is sent.</param>
    /// <param name="critical">If <c>true</c> the command is sent once more after cRYI_Error (as ReSendIfError).</param>
    /// <param name="debugoutput">Kept for callers of the older driver; the answer is logged as usual.</param>
    /// <param name="noremove">Kept for callers of the older driver; the answer is read as usual.</param>
    /// <param name="NoLog">Do not log (as SuppressLog).</param>
    /// <returns>Response - state.</returns>
    /// <exception cref="NotSupportedException">In case of recursive call.</exception>
    public RYI_Responds ExecCmd(string Cmd, out string Answer, int TimeOut = 0, bool SuppressLog = false, bool ReSendIfError = false,
        bool blindRcv = false, bool critical = false, bool debugoutput = false, bool noremove = false, bool NoLog = false)
    {
        // NoLog and critical are aliases folded into SuppressLog and ReSendIfError.
        SuppressLog |= NoLog;
        ReSendIfError |= critical;
        if (blindRcv)
        {
            SerPort.DiscardInBuffer();
        }

        RYI_Responds ret = ExecCmdLock(Cmd, out Answer, TimeOut, SuppressLog);
        // The retry always logs, even when SuppressLog was set for the first attempt.
        if (ReSendIfError && ret == RYI_Responds.cRYI_Error)
        {
            ret = ExecCmdLock(Cmd, out Answer, TimeOut, false);
        }

        return ret;
    }

    /// <summary>
    /// Sends a command and reads the answer. Recursive calls are rejected.
    /// </summary>
    /// <param name="Cmd">Command.</param>
    /// <param name="Answer">Answer.</param>
    /// <param name="TimeOut">Timeout. If zero Default TimeOut.</param>
    /// <param name="SuppressLog">Do not log.</param>
    /// <returns>Response - state.</returns>
    public RYI_Responds ExecCmdLock(string Cmd, out string Answer, int TimeOut, bool SuppressLog)
    {
        // This throw happens outside the try, so the exception reaches the caller and block stays
        // set for the exchange already running.
        if (block)
        {
            throw new NotSupportedException($"Rekursiver Aufruf  Cmd='{Cmd}'  LastCmd='{ActCmd}'");
        }

        try
        {
            block = true;
            ActCmd = Cmd;
            SendCmd(Cmd, SuppressLog);

            return RecData(Cmd, out Answer, TimeOut, SuppressLog);
        }
        catch (Exception e)
        {
            Logging.AppendText($"ExecCmd failed: '{Cmd}', Exception: {e}");
            Answer = "Exception";
            return RYI_Responds.cRYI_Error;
        }
        finally
        {
            // Cleared in finally so that a failed exchange does not lock out later commands.
            block = false;
        }
    }

    /// <summary>
    /// Liest die Antwort bis zum <CR></CR>.
    /// </summary>
    /// <param name="Cmd">Command.</param>
    /// <param name="answer">Answer.</param>
    /// <param name="timeOut">TimeOut.</param>
    /// <param name="SuppressLog">Do not log. This improves performance.</param>
    /// <returns>Results.</returns>
    public RYI_Responds RecData(string Cmd, out string answer, int timeOut, bool SuppressLog)
    {
        if (!SerPort.IsOpen)
        {
            answer = "NoCom";
            return RYI_Responds.cRYI_NoCom;
        }

        RYI_Responds result;

        try
        {
            // Set before every read because Sync leaves ReadTimeout at 200 ms; a TimeOut of 0
            // falls back to TIMEOUT.
            SerPort.SerPort.ReadTimeout = timeOut > 0 ? timeOut : TIMEOUT;
            string str = SerPort.ReadTo("\r");
            result = ProcessReadAnswer(out answer, str, SuppressLog);
        }
        catch (TimeoutException)
        {
            // If the data already buffered ends with CR, it is still processed as a reply; for
            // example, "OK\r" is classified as "OK".
            string str = SerPort.ReadExisting();
            if (str.EndsWith("\r"))
            {
                string str2 = str.Substring(0, str.Length - 1);
                result = ProcessReadAnswer(out answer, str2, SuppressLog);
                Logging.AppendText($"Read Error - Timeout ({SerPort.SerPort.ReadTimeout} ms). Answer processed: {result} '{answer}'.");
            }
            else
            {
                result = RYI_Responds.cRYI_Error;
                answer = $"Read Error - Timeout ({SerPort.SerPort.ReadTimeout} ms): '{str}'";
                Logging.LogRespond(result, answer);
            }

            // Resynchronises after every timeout, even when the buffered reply could still be
            // processed.
            Sync();
        }
        catch (Exception e)
        {
            string str2 = SerPort.ReadExisting();
            result = RYI_Responds.cRYI_Error;
            answer = $"Read Error - Exception: '{str2}' - {e}";
            Logging.LogRespond(result, answer);
            Sync();
        }

        return result;
    }

    /// <summary>
    /// Process read answer for single or multiple responses.
    /// </summary>
    /// <param name="answer">Processed answer.</param>
    /// <param name="readAnswer">Raw answer without terminator.</param>
    /// <param name="SuppressLog">Do not log.</param>
    /// <returns>Response - state.</returns>
    private RYI_Responds ProcessReadAnswer(out string answer, string readAnswer, bool SuppressLog)
    {
        RYI_Responds res;
        try
        {
            // Checks run in this order: empty reply, then a leading status char, then parity, then
            // plain text.
            if (readAnswer.Length == 0)
            {
                res = RYI_Responds.cRYI_None;
                answer = string.Empty;
            }
            else if (readAnswer[0] < 15)
            {
                res = RYI_Responds.RYI_Array[readAnswer[0]];
                answer = string.Empty;
            }
            else if (readAnswer.IndexOf(ParityChar) >= 0)
            {
                res = RYI_Responds.cRYI_ParityErr;
                answer = readAnswer.Replace(ParityChar, '?');
            }
            else
            {
                res = RYI_Responds.cRYI_Terminator;
                answer = readAnswer;
            }

            // The exception paths below log even when SuppressLog is set.
            if (!SuppressLog)
            {
                Logging.LogRespond(res, answer);
            }
        }
        catch (Exception e)
        {
            res = RYI_Responds.cRYI_Error;
            answer = $"Read Error - Process Exception: '{readAnswer}' - {e}";
            Logging.LogRespond(res, answer);
        }

        return res;
    }

    /// <summary>
    /// Synchronizes the access via SerialPort.
    /// </summary>
    /// <returns>Sync successful.</returns>
    public bool Sync()
    {
        if (!SerPort.IsOpen)
        {
            Logging.AppendText("NoCom");
            return false;
        }

        // Up to three attempts, with i running from 1 to 3.
        for (int i = 1; i < 4; i++)
        {
            try
            {
                SerPort.SerPort.DiscardOutBuffer();
                SerPort.SerPort.DiscardInBuffer();
                // A reply counts as successful when the text before the 0x0B terminator ends in
                // 'a'.
                SerPort.SerPort.Write(wSyncCmd1, 0, wSyncCmd1.Length);
                SerPort.SerPort.ReadTimeout = 200;
                if (SerPort.ReadTo("\x000B").EndsWith("a"))
                {
                    Logging.AppendText("wSync ok");
                    return true;
                }

                Logging.AppendText("wSync Wrong answer");
            }
            catch (TimeoutException)
            {
                // On timeout, the unterminated buffered data is checked for the same ending, 'a'
                // followed by 0x0B.
                string ss = SerPort.ReadExisting();
                if (ss.EndsWith("a\x000B"))
                {
                    Logging.AppendText("wSync ok (timeout)");
                    return true;
                }

                Logging.AppendText($"wSync Not successful (timeout) i={i}");
            }
            catch
            {
                Logging.AppendText("wSync Excp");
            }
        }

        Logging.AppendText("wSync Not successful");
        return false;
    }
}

/// <summary>
/// Asynchronous driver.
/// </summary>
public class SerialPortAsync : ISerialPort2
{
    public SerialPort SerPort { get; set; }

    /// <summary>
    /// Konstruktor.
    /// </summary>
    /// <param name="PortName">Name des OS-Ports (..\dev\ttyUSB0 o. ähnlich).</param>
    public SerialPortAsync(string PortName)
    {
        // The 10 ms default read timeout is replaced by RYI_SerialDriver before each read.
        SerPort = new SerialPort(PortName)
        {
            ReadTimeout = 10,
            Handshake = Handshake.None
        };
    }

    public void Settings(int baudrate, Parity parity)
    {
        SerPort.BaudRate = baudrate;
        SerPort.Parity = parity;
        SerPort.DataBits = 8;
        SerPort.StopBits = StopBits.One;
        // Bytes with a parity error become 0xFE, the same value the driver sets as ParityByte.
        SerPort.ParityReplace = 0xfe;
    }

    public string PortName { get { return SerPort.PortName; } set { SerPort.PortName = value; } }

    /// <summary>
    /// Ändert die Baudrate. Ein geöffneter Port wird dazu geschlossen und wieder geöffnet.
    /// </summary>
    public void ChangeBaudRate(int baudrate)
    {
        // The open state is remembered so that a port that was open is reopened at the new rate.
        bool open = SerPort.IsOpen;
        Close();
        SerPort.BaudRate = baudrate;
        if (open)
        {
            Open();
        }
    }

    /// <summary>
    /// Öffnet den Serial-Port, falls er noch nicht geöffnet ist.
    /// </summary>
    public void Open()
    {
        if (!SerPort.IsOpen)
        {
            SerPort.Open();
        }
    }

    public void Close()
    {
        if (SerPort.IsOpen)
        {
           SerPort.Close();
        }
    }

    /// <summary>
    /// !!! Liest das Erste Zeichen aus dem Buffer.
    /// </summary>
    /// <returns>Erstezeichen in Eingabepuffer. -1 wenn kein Zeichen, -2 bei Timeout.</returns>
    public int ReadByte()
    {
        // Returns -1 when the port is closed or no byte is waiting, so the call does not wait for
        // data.
        int c = SerPort.IsOpen ? SerPort.BytesToRead : 0;

        if (SerPort.IsOpen && (c > 0))
        {
            try
            {
                return SerPort.ReadByte();
            }
            catch (TimeoutException)
            {
                return -2;
            }
        }

        return -1;
    }

    public string ReadTo(string value)
    {
        if (!SerPort.IsOpen)
        {
            return string.Empty;
        }

        return SerPort.ReadTo(value);
    }

    /// <summary>
    /// Reads all available data.
    /// </summary>
    /// <returns>Available data or empty string if the port is closed.</returns>
    public string ReadExisting()
    {
        if (!SerPort.IsOpen)
        {
            return string.Empty;
        }

        return SerPort.ReadExisting();
    }

    public int BytesToRead
    {
        get
        {
            // Always -1.
            return -1;
        }
    }

    public void DiscardInBuffer()
    {
        if (SerPort.IsOpen)
        {
            SerPort.DiscardInBuffer();
        }
    }

    public bool IsOpen => SerPort.IsOpen;

    public void Write(byte[] Data)
    {
        SerPort.Write(Data, 0, Data.Length);
    }

    public void Write(byte[] Data, int offset, int count)
    {
        SerPort.Write(Data, offset, count);
    }

    /// <summary>
    /// A char above 255 throws before any byte is written, whereas SendCmd maps such chars to 255.
    /// </summary>
    public void Write(string str)
    {
        byte[] buf = new byte[str.Length];
        int cnt = 0;

        foreach (var c in str)
        {
            if (c <= 255)
            {
                buf[cnt++] = (byte)c;
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        SerPort.Write(buf, 0, cnt);
    }
}
