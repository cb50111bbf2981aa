/*
 * Drives Printer_GPT4312 through a port that only records bytes, and compares the exact streams
 * for table layout, text and control commands, and raster bitmaps.
 */
using System.Drawing;
using System.Text;
using Peldetix.Device.Driver.Lib.Printer;
using Xunit;

namespace Peldetix.Device.Driver.Lib.Tests;

/// <summary>
/// The thermal printer's command stream as the reports write it.
/// </summary>
public class PrinterTests
{
    /// <summary>
    /// WriteString uses Latin-1, so each character becomes one byte. ResetAndWait clears what was
    /// recorded and keeps the command, so after Reset only ResetCmd is checked.
    /// </summary>
    private sealed class RecordingPort : IPrinterPort
    {
        public List<byte> Bytes { get; } = new();
        public string? ResetCmd;

        public void WriteByte(byte b) => Bytes.Add(b);
        public void WriteString(string s) => Bytes.AddRange(Encoding.Latin1.GetBytes(s));
        public void ResetAndWait(string cmd) { Bytes.Clear(); ResetCmd = cmd; }
        public void WaitUntilBufferEmpty() { }
    }

    [Fact]
    public void Table_rows_are_laid_out_to_the_column_widths()
    {
        var port = new RecordingPort();
        IPrinter printer = new Printer_GPT4312(port);
        var table = new PrintTable(
            new PrintTableColumn("Time", 6, TextHorAlign.Center),
            new PrintTableColumn("R [Ω]", 9, TextHorAlign.Right),
            new PrintTableColumn("Ph", 3, TextHorAlign.Left));

        // The widths 6 + 9 + 3 give 18-character lines. A centred value puts the odd extra space
        // on the right: "12:00" in 6 becomes "12:00 ", and "5" becomes "  5   ".
        table.WriteTableHeader(printer);
        table.WriteTableRow(printer, "12:00", "1.2345", "ABCDE");
        table.WriteTableRow(printer, new[] { "5" });

        var expected = new List<byte>();
        // "R [Ω]" is right-aligned in 9 characters. The expected stream carries the single byte
        // 0xEA where the text has Ω.
        expected.AddRange(Encoding.ASCII.GetBytes(" Time     R [")); expected.Add(0xEA); expected.AddRange(Encoding.ASCII.GetBytes("]Ph ")); expected.Add(0x0A);
        expected.AddRange(Encoding.ASCII.GetBytes(new string('-', 18))); expected.Add(0x0A);
        // "ABCDE" is cut to the 3 characters of its column.
        expected.AddRange(Encoding.ASCII.GetBytes("12:00    1.2345ABC")); expected.Add(0x0A);
        // A row with fewer values than columns pads the missing ones with spaces.
        expected.AddRange(Encoding.ASCII.GetBytes("  5               ")); expected.Add(0x0A);
        Assert.Equal(expected, port.Bytes);
    }

    [Fact]
    public void Printer_commands()
    {
        var port = new RecordingPort();
        var printer = new Printer_GPT4312(port);

        printer.SetFont(PrinterFont.Chars42);
        Assert.Equal(42, printer.CharsPerLine);
        printer.SetAlign(TextHorAlign.Center);
        printer.Write("25°C \u001BF\0\u0008");
        printer.FF();
        // The expected stream: Chars42 gives ESC '!' 1 and Center gives ESC 'a' 1. ° becomes 0xF8,
        // and the ESC, NUL and backspace in the text pass through unchanged. FF adds ESC 'F' 0 and
        // TearOffDots.
        Assert.Equal(new byte[] { 0x1B, (byte)'!', 1, 0x1B, (byte)'a', 1, (byte)'2', (byte)'5', 0xF8, (byte)'C', (byte)' ', 0x1B, (byte)'F', 0, 8, 0x1B, (byte)'F', 0, Printer_GPT4312.TearOffDots }, port.Bytes);

        printer.Reset();
        // Reset goes through ResetAndWait, which leaves no bytes behind, and restores 32
        // characters per line.
        Assert.Equal("\u001B@", port.ResetCmd);
        Assert.Equal(32, printer.CharsPerLine);
    }

    [Fact]
    public void Bitmap_becomes_a_raster_command()
    {
        using var bmp = new Bitmap(10, 2);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
        bmp.SetPixel(0, 0, Color.Black);
        bmp.SetPixel(8, 0, Color.FromArgb(100, 100, 100));
        bmp.SetPixel(3, 1, Color.FromArgb(200, 200, 200));

        var port = new RecordingPort();
        var printer = new Printer_GPT4312(port);
        printer.WriteBitmap(bmp);
        // After GS 'v' '0' and mode 0 come the width in bytes (ceil(10/8) = 2) and the height 2,
        // both little-endian. Pixel (0,0) sets bit 7 of byte 0 and grey (8,0) sets bit 7 of byte
        // 1, while the light (3,1) stays clear.
        Assert.Equal(new byte[] { 0x1D, (byte)'v', (byte)'0', 0, 2, 0, 2, 0, 0x80, 0x80, 0x00, 0x00 }, port.Bytes);

        port.Bytes.Clear();
        printer.WriteBitmap(bmp, BitmapScale.OriginalSize, BitmapRotation.Rotate180);
        // Rotating by 180° maps (0,0) to (9,1) and (8,0) to (1,1), so both land on bit 6 (0x40) of
        // the second row.
        Assert.Equal(new byte[] { 0x1D, (byte)'v', (byte)'0', 0, 2, 0, 2, 0, 0x00, 0x00, 0x40, 0x40 }, port.Bytes);

        // wider than the line: scaled down to it, or cut off
        using var wide = new Bitmap(Printer_GPT4312.LineDots * 2, 4);
        port.Bytes.Clear();
        printer.WriteBitmap(wide, BitmapScale.DotsPerBit, BitmapRotation.NoRotation);
        // Bytes 4 to 7 are width and height. DotsPerBit halves the bitmap to 80 bytes by 2 rows,
        // while OriginalSize cuts the width to 80 bytes and keeps its 4 rows.
        Assert.Equal(new byte[] { 80, 0, 2, 0 }, port.Bytes.Skip(4).Take(4));
        port.Bytes.Clear();
        printer.WriteBitmap(wide, BitmapScale.OriginalSize, BitmapRotation.NoRotation);
        Assert.Equal(new byte[] { 80, 0, 4, 0 }, port.Bytes.Skip(4).Take(4));
    }
}
