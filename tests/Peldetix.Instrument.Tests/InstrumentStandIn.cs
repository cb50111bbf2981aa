using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The instrument stand-in (stubs/instrument): started through its start.sh, which leaves a
/// running stand-in alone, and its settings file, from which the expected values are taken.
/// </summary>
internal static class InstrumentStandIn
{
    public const string Port = "/dev/ttyLP0";

    private static string StubDir([CallerFilePath] string thisFile = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "stubs", "instrument"));

    public static void EnsureRunning()
    {
        var start = new ProcessStartInfo("sh", $"\"{Path.Combine(StubDir(), "start.sh")}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0 || !File.Exists(Port))
            throw new InvalidOperationException($"instrument stand-in did not start: {error.Result}");
    }

    /// <summary>A value of the stand-in's settings file (instrument.conf), e.g. "serial".</summary>
    public static string Setting(string key)
    {
        var text = File.ReadAllText(Path.Combine(StubDir(), "instrument.conf"));
        var m = Regex.Match(text, $@"^{Regex.Escape(key)}\s*=\s*([^#\r\n]*)", RegexOptions.Multiline);
        if (!m.Success)
            throw new KeyNotFoundException(key);
        return m.Groups[1].Value.Trim();
    }
}
