using System.Drawing;

namespace Peldetix.Device.Driver.Lib.Printer
{
    public enum TextHorAlign
    {
        Left,
        Center,
        Right
    }

    /// <summary>
    /// Character sizes of the thermal printer, named by the characters one line holds.
    /// </summary>
    public enum PrinterFont
    {
        /// <summary>Normal font, 32 characters a line.</summary>
        Chars32,
        /// <summary>Small font, 42 characters a line (tables).</summary>
        Chars42,
        /// <summary>Double width normal font, 16 characters a line (titles).</summary>
        Chars16
    }

    public enum BitmapScale
    {
        /// <summary>One dot per pixel; a bitmap wider than the line is scaled down to the line.</summary>
        DotsPerBit,
        /// <summary>One dot per pixel; what lies beyond the line width is cut off.</summary>
        OriginalSize
    }

    public enum BitmapRotation
    {
        NoRotation,
        Rotate180
    }

    /// <summary>
    /// The thermal printer as the reports use it.
    /// </summary>
    public interface IPrinter
    {
        /// <summary>
        /// Characters one line holds in the actual font.
        /// </summary>
        int CharsPerLine { get; }

        /// <summary>
        /// Clears the printer's buffer and settings (font, alignment).
        /// </summary>
        void Reset();

        /// <summary>
        /// Text (and raw printer commands) as it is; no line feed.
        /// </summary>
        void Write(string text);

        /// <summary>
        /// New line.
        /// </summary>
        void NL();

        void SetFont(PrinterFont font);

        void SetAlign(TextHorAlign align);

        void WriteBitmap(Bitmap bitmap);

        void WriteBitmap(Bitmap bitmap, BitmapScale scale, BitmapRotation rotation);

        /// <summary>
        /// Feeds the paper out to the tear-off edge.
        /// </summary>
        void FF();
    }

    /// <summary>
    /// The byte channel to the printer (e.g. the instrument's printer link).
    /// </summary>
    public interface IPrinterPort
    {
        void WriteByte(byte b);

        void WriteString(string s);

        /// <summary>
        /// Drops data not yet sent, resets the printer and sends cmd.
        /// </summary>
        void ResetAndWait(string cmd);

        void WaitUntilBufferEmpty();
    }
}
