/*
 * Command stream of the GPT4312 thermal printer (640 dots a line), written byte by byte to an
 * IPrinterPort:
 *   ESC @              reset (buffer, font, alignment)
 *   ESC ! n            font: 0 normal (32 characters a line), 1 small (42), 0x20 double width (16)
 *   ESC a n            alignment: 0 left, 1 centre, 2 right
 *   LF                 print the line and go to the next
 *   ESC F nH nL        feed n dot lines
 *   GS v 0 0 xL xH yL yH data
 *                      raster bitmap, x = bytes a row, y = rows; each byte holds 8 dots, the
 *                      highest bit left, 1 = black
 * Text below 0x80 goes out as it is (so callers may write raw commands), other characters in
 * code page 437 (°, µ, Ω, ...).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace Peldetix.Device.Driver.Lib.Printer
{
    public class Printer_GPT4312 : IPrinter
    {
        public const byte ESC = 0x1B;
        public const byte GS = 0x1D;
        public const byte LF = 0x0A;

        /// <summary>
        /// Dots of one printed line.
        /// </summary>
        public const int LineDots = 640;

        /// <summary>
        /// Dot lines fed by FF to bring the last line to the tear-off edge.
        /// </summary>
        public const int TearOffDots = 120;

        private readonly IPrinterPort Port;

        private static readonly Encoding CodePage = GetCodePage();

        private static Encoding GetCodePage()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(437, new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));
        }

        /// <summary>
        /// Characters code page 437 lacks, printed as the nearest one it has.
        /// </summary>
        private static readonly Dictionary<char, char> Substitutes = new()
        {
            { 'θ', 'Θ' },
            { 'μ', 'µ' },
            { 'Ω', 'Ω' },
            { 'Ф', 'Φ' },
            { '—', '-' },
        };

        public PrinterFont Font { get; private set; } = PrinterFont.Chars32;

        public TextHorAlign Align { get; private set; } = TextHorAlign.Left;

        public int CharsPerLine => Font switch
        {
            PrinterFont.Chars42 => 42,
            PrinterFont.Chars16 => 16,
            _ => 32
        };

        public Printer_GPT4312(IPrinterPort port)
        {
            Port = port;
        }

        private void Send(params byte[] data)
        {
            foreach (var b in data)
            {
                Port.WriteByte(b);
            }
        }

        public void Reset()
        {
            Font = PrinterFont.Chars32;
            Align = TextHorAlign.Left;
            Port.ResetAndWait(Encoding.ASCII.GetString(new[] { ESC, (byte)'@' }));
        }

        public void Write(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Send(Encode(text));
        }

        /// <summary>
        /// The bytes the printer gets for a text.
        /// </summary>
        public static byte[] Encode(string text)
        {
            var bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c < 0x80)
                {
                    bytes[i] = (byte)c;
                    continue;
                }

                if (Substitutes.TryGetValue(c, out var s)) c = s;
                var enc = CodePage.GetBytes(new[] { c });
                bytes[i] = enc.Length == 1 ? enc[0] : (byte)'?';
            }
            return bytes;
        }

        public void NL()
        {
            Send(LF);
        }

        public void SetFont(PrinterFont font)
        {
            Font = font;
            byte mode = font switch
            {
                PrinterFont.Chars42 => 0x01,
                PrinterFont.Chars16 => 0x20,
                _ => 0x00
            };
            Send(ESC, (byte)'!', mode);
        }

        public void SetAlign(TextHorAlign align)
        {
            Align = align;
            Send(ESC, (byte)'a', (byte)align);
        }

        /// <summary>
        /// Feeds the paper by the given dot lines.
        /// </summary>
        public void Feed(int dots)
        {
            dots = Math.Clamp(dots, 0, 0xFFFF);
            Send(ESC, (byte)'F', (byte)(dots >> 8), (byte)(dots & 0xFF));
        }

        public void FF()
        {
            Feed(TearOffDots);
        }

        public void WriteBitmap(Bitmap bitmap)
        {
            WriteBitmap(bitmap, BitmapScale.DotsPerBit, BitmapRotation.NoRotation);
        }

        public void WriteBitmap(Bitmap bitmap, BitmapScale scale, BitmapRotation rotation)
        {
            if (bitmap == null) return;

            using var bmp = PrepareBitmap(bitmap, scale, rotation);
            Send(RasterCommand(bmp));
        }

        /// <summary>
        /// A copy of the bitmap turned as asked and, for DotsPerBit, scaled down to the line width.
        /// </summary>
        private static Bitmap PrepareBitmap(Bitmap bitmap, BitmapScale scale, BitmapRotation rotation)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            if (scale == BitmapScale.DotsPerBit && width > LineDots)
            {
                height = Math.Max(1, height * LineDots / width);
                width = LineDots;
            }

            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.DrawImage(bitmap, 0, 0, width, height);
            }

            if (rotation == BitmapRotation.Rotate180)
            {
                bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
            }

            return bmp;
        }

        /// <summary>
        /// The raster command for a bitmap: dots darker than mid grey print black; columns beyond
        /// the line width are cut off.
        /// </summary>
        public static byte[] RasterCommand(Bitmap bmp)
        {
            var width = Math.Min(bmp.Width, LineDots);
            var height = Math.Min(bmp.Height, 0xFFFF);
            var rowBytes = (width + 7) / 8;

            var cmd = new byte[8 + rowBytes * height];
            cmd[0] = GS;
            cmd[1] = (byte)'v';
            cmd[2] = (byte)'0';
            cmd[3] = 0;
            cmd[4] = (byte)(rowBytes & 0xFF);
            cmd[5] = (byte)(rowBytes >> 8);
            cmd[6] = (byte)(height & 0xFF);
            cmd[7] = (byte)(height >> 8);

            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[bmp.Width * 4];
                for (int y = 0; y < height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < width; x++)
                    {
                        // BGRA; transparent counts as white paper
                        int b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2], a = row[x * 4 + 3];
                        var lum = (r * 299 + g * 587 + b * 114) / 1000;
                        if (a >= 128 && lum < 128)
                        {
                            cmd[8 + y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                        }
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            return cmd;
        }
    }

    /// <summary>
    /// Printer test page.
    /// </summary>
    public static class Printer_GPT4312Test
    {
        /// <summary>
        /// Prints every character 0x20..0xFF, 16 a line, each line headed by its first code.
        /// </summary>
        public static void TestCharSet(IPrinter printer)
        {
            var cp437 = Encoding.GetEncoding(437);
            printer.SetFont(PrinterFont.Chars32);
            printer.SetAlign(TextHorAlign.Left);
            printer.Write("Character set");
            printer.NL();
            for (int line = 0x20; line < 0x100; line += 16)
            {
                var sb = new StringBuilder($"{line:X2}: ");
                for (int c = line; c < line + 16; c++)
                {
                    sb.Append(c < 0x80 ? (char)c : cp437.GetString(new[] { (byte)c })[0]);
                }
                printer.Write(sb.ToString());
                printer.NL();
            }
        }
    }
}
