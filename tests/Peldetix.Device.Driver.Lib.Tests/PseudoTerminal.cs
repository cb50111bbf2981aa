/*
 * Opens a POSIX pseudo-terminal master through libc and serves it on a background thread. Bytes
 * are gathered up to each '\r', recorded in Commands and passed to the answer function. A non-null
 * answer is written back as Latin-1.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Peldetix.Device.Driver.Lib.Tests;

/// <summary>
/// Test helper: a pseudo-terminal pair. The driver opens <see cref="SlaveName"/> as its serial
/// port; the test plays the instrument on the master side, answering each '\r'-terminated command
/// with what <c>answer</c> returns (null: no answer).
/// </summary>
internal sealed class PseudoTerminal : IDisposable
{
    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, nint len);

    /// <summary>
    /// O_NOCTTY keeps the master from becoming the process's controlling terminal.
    /// </summary>
    private const int O_RDWR = 2, O_NOCTTY = 0x100;

    private readonly FileStream _master;
    private readonly Func<string, string?> _answer;

    public string SlaveName { get; }

    /// <summary>Commands received, in order.</summary>
    public List<string> Commands { get; } = new();

    public PseudoTerminal(Func<string, string?> answer)
    {
        _answer = answer;
        int fd = posix_openpt(O_RDWR | O_NOCTTY);
        // grantpt and unlockpt must both succeed before the slave can be opened. Any failure
        // throws with the errno.
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            throw new InvalidOperationException($"no pseudo-terminal: errno {Marshal.GetLastWin32Error()}");
        var buf = new byte[256];
        if (ptsname_r(fd, buf, buf.Length) != 0)
            throw new InvalidOperationException("ptsname_r failed");
        // The name ends at the first zero byte that ptsname_r wrote into the 256-byte buffer.
        SlaveName = Encoding.ASCII.GetString(buf, 0, Array.IndexOf(buf, (byte)0));
        // The FileStream owns the descriptor, so Dispose closes the master. A buffer size of 1
        // sends each write straight out.
        _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        // As a background thread, the reader does not keep the test process alive.
        new Thread(Run) { IsBackground = true, Name = "pty-instrument" }.Start();
    }

    private void Run()
    {
        var line = new StringBuilder();
        var one = new byte[1];
        try
        {
            // A read of zero bytes ends the loop as well as an IOException.
            while (_master.Read(one, 0, 1) == 1)
            {
                if (one[0] != '\r')
                {
                    // Each byte is cast straight to a char, and '\n' stays part of the command.
                    line.Append((char)one[0]);
                    continue;
                }

                var cmd = line.ToString();
                line.Clear();
                lock (Commands) Commands.Add(cmd);
                // The answer is computed on the reader thread. A null answer writes nothing, which
                // leaves the driver to time out.
                var answer = _answer(cmd);
                if (answer != null)
                {
                    var bytes = Encoding.Latin1.GetBytes(answer);
                    _master.Write(bytes, 0, bytes.Length);
                    _master.Flush();
                }
            }
        }
        catch (IOException)
        {
            // the slave side was closed
        }
    }

    public void Dispose() => _master.Dispose();
}
