/*
 * Runs the flash loader's RX660 path end to end against the bootloader that start.sh brings up,
 * and checks the S-record reader on altered copies of the example firmware. xUnit builds a new
 * instance for each test, so the constructor runs start.sh before every fact and fails it if the
 * script exits non-zero. Flash subscribes to the static progress event for exactly one Programm
 * call and returns the collected messages with the result. Bytes reduces an S-record file to an
 * address-to-byte map. This lets the loader's input and the bootloader's written flash file be
 * compared whatever their record layout or erased fill.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Peldetix.Device.Driver.Flash;
using Xunit;

namespace Peldetix.Device.Driver.Flash.Tests;

/// <summary>
/// The flash loader's RX660 path, as the example (examples/FlashLoader) calls it, against the
/// bootloader stand-in (stubs/bootloader), which is started through its start.sh.
/// </summary>
public class LoaderTests
{
    /// <summary>
    /// Read once per test process: the environment variable, or /dev/ttyBOOT0 when it is unset.
    /// </summary>
    private static readonly string Port = Environment.GetEnvironmentVariable("PELDETIX_BOOTLOADER_PORT") ?? "/dev/ttyBOOT0";
    /// <summary>
    /// The bootloader's flash image. The first test waits for its write time to change before
    /// comparing it.
    /// </summary>
    private static readonly string FlashFile = Path.Combine(
        Environment.GetEnvironmentVariable("PELDETIX_BOOTLOADER_STATE") ?? "/var/lib/peldetix-bootloader", "flash.mot");

    /// <summary>
    /// CallerFilePath supplies the compile-time path of this source file, so going two folders up
    /// from its directory reaches the repository root; this needs the source tree at run time.
    /// </summary>
    private static string Root([CallerFilePath] string thisFile = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", ".."));

    private static readonly string Examples = Path.Combine(Root(), "examples", "FlashLoader");

    public LoaderTests()
    {
        var start = new ProcessStartInfo("sh", $"\"{Path.Combine(Root(), "stubs", "bootloader", "start.sh")}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to its end, so a
        // full pipe on either side cannot stall the script before WaitForExit.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The stderr task has reached end of stream once the process has exited, so Result returns
        // the complete error text for the message.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"bootloader stand-in did not start: {error.Result}");
    }

    private static (bool ok, List<string> messages) Flash(string file)
    {
        var messages = new List<string>();
        // Each event adds its Message, or its Progress value as text when Message is null; the
        // list is locked for each add.
        EventHandler<ProgressEventArgs> progress = (_, e) => { lock (messages) messages.Add(e.Message ?? $"{e.Progress}"); };
        // EventProgress is static, so the finally below removes the handler even if Programm
        // throws; otherwise later calls would keep filling this list.
        Loader.EventProgress += progress;
        try
        {
            var board = new TargetController(TargetController.eTargetBoard.mATOS_Main);
            // The messages go back with the result so that a failed assertion can print the whole
            // progress log.
            return (new Loader(Port, board, file).Programm(), messages);
        }
        finally
        {
            Loader.EventProgress -= progress;
        }
    }

    /// <summary>The bytes other than 0xFF (erased flash) of an S-record file, by address.</summary>
    private static Dictionary<uint, byte> Bytes(string motFile)
    {
        var bytes = new Dictionary<uint, byte>();
        // Only S3 records, which carry a 4-byte address, are used; header and end records are
        // skipped.
        foreach (var line in File.ReadLines(motFile).Where(l => l.StartsWith("S3")))
        {
            // After "S3" the bytes are: count, four big-endian address bytes, data, checksum. The
            // checksum is not checked here.
            var rec = Convert.FromHexString(line[2..]);
            uint adr = (uint)(rec[1] << 24 | rec[2] << 16 | rec[3] << 8 | rec[4]);
            // Data runs from index 5 to the byte before the checksum. Example: count 09, address
            // 00001000, data 01 02 FF 04 gives 0x1000→01, 0x1001→02 and 0x1003→04; 0xFF is
            // dropped. A later record at the same address overwrites the earlier one.
            for (int i = 5; i < rec.Length - 1; i++)
                if (rec[i] != 0xFF)
                    bytes[adr + (uint)(i - 5)] = rec[i];
        }
        return bytes;
    }

    [Fact]
    public void Newest_firmware_is_flashed_and_the_controller_holds_its_bytes()
    {
        var file = Firmware.GetNewestFirmware(Examples, FirmwareType.MATOS_MAIN_RX660).FwFileName;
        // Pins which file the newest-firmware search picks from the examples folder.
        Assert.Equal("80097-1.03.mot", Path.GetFileName(file));
        var before = File.GetLastWriteTimeUtc(FlashFile);

        var (ok, messages) = Flash(file);

        Assert.True(ok, string.Join("\n", messages));
        Assert.Contains("Firmware: mAtosMn,80097,1.03", messages);
        // the stand-in writes its flash out when the loader resets the board, the last step
        var written = Stopwatch.StartNew();
        // Polls every 50 ms for up to 5 s. If the file never changes, the loop simply ends and the
        // byte comparison decides.
        while (File.GetLastWriteTimeUtc(FlashFile) == before && written.ElapsedMilliseconds < 5000)
            Thread.Sleep(50);
        // Dictionary equality here compares the key/value pairs, so the order in which records
        // appear does not matter.
        Assert.Equal(Bytes(file), Bytes(FlashFile));
    }

    [Fact]
    public void Flashing_through_a_port_that_is_not_there_reports_failure()
    {
        var board = new TargetController(TargetController.eTargetBoard.mATOS_Main);

        // A device path that does not exist must make Programm return false; an exception would
        // fail the test.
        Assert.False(new Loader("/dev/ttyBOOT-none", board, Path.Combine(Examples, "80097-1.03.mot")).Programm());
    }

    [Fact]
    public void File_with_a_bad_record_checksum_is_refused()
    {
        var dir = Directory.CreateTempSubdirectory("flash-");
        var file = Path.Combine(dir.FullName, "80097-1.03.mot");
        var lines = File.ReadAllLines(Path.Combine(Examples, "80097-1.03.mot"));
        // Swaps the last two hex digits of the third line between "00" and "01", so the checksum
        // byte always changes: "…3A" becomes "…00" and "…00" becomes "…01".
        lines[2] = lines[2][..^2] + (lines[2][^2..] == "00" ? "01" : "00");
        File.WriteAllLines(file, lines);

        // the RX660 loader reads its file with MotHexRX (RXLoader_RX660)
        var refused = Assert.Throws<Exception>(() => new MotHexRX(1024).LoadFlashData(file));

        // Assert.Throws matches the exact type, so the reader must throw a plain Exception with
        // exactly this message.
        Assert.Equal("CRC Error", refused.Message);
        dir.Delete(true);
    }

    [Fact]
    public void File_without_data_in_the_version_block_is_read_without_a_version()
    {
        var dir = Directory.CreateTempSubdirectory("flash-");
        var file = Path.Combine(dir.FullName, "80097-1.03.mot");
        // the 1024-byte block from 0xFFFFFC00 holds name, RAN and version
        File.WriteAllLines(file, File.ReadAllLines(Path.Combine(Examples, "80097-1.03.mot"))
            .Where(line => !line.StartsWith("S3") || Convert.ToUInt32(line[4..12], 16) < 0xFFFFFC00));

        var data = new MotHexRX(1024);
        data.LoadFlashData(file);

        // With that block gone, Name stays null and RAN stays 0 instead of the load failing.
        Assert.Equal((null, 0), (data.RXVersion.Name, data.RXVersion.RAN));
        dir.Delete(true);
    }
}
