using System;
using System.Linq;
using System.Text;

namespace Peldetix.Device.Driver.Lib.Printer
{
    /// <summary>
    /// One column of a printed table: its header text, width in characters and alignment.
    /// </summary>
    public class PrintTableColumn
    {
        /// <summary>
        /// Header text.
        /// </summary>
        public string Text { get; set; }

        public int TextLen { get; }

        public TextHorAlign Align { get; }

        public PrintTableColumn(string text, int textLen, TextHorAlign align)
        {
            Text = text;
            TextLen = textLen;
            Align = align;
        }

        /// <summary>
        /// The cell text laid out to the column width: aligned, filled with blanks, and cut off
        /// where it is longer than the column.
        /// </summary>
        public string Format(string text)
        {
            text ??= string.Empty;
            if (text.Length >= TextLen)
            {
                return text.Substring(0, TextLen);
            }

            var pad = TextLen - text.Length;
            return Align switch
            {
                TextHorAlign.Right => new string(' ', pad) + text,
                TextHorAlign.Center => new string(' ', pad / 2) + text + new string(' ', pad - pad / 2),
                _ => text + new string(' ', pad)
            };
        }
    }

    /// <summary>
    /// A table printed line by line: the columns side by side, each cell in its column's width.
    /// </summary>
    public class PrintTable
    {
        public PrintTableColumn[] Columns { get; }

        public PrintTable(params PrintTableColumn[] columns)
        {
            Columns = columns;
        }

        /// <summary>
        /// Characters of one table line.
        /// </summary>
        public int Width => Columns.Sum(c => c.TextLen);

        /// <summary>
        /// One table line of the given cells (missing cells stay blank, extra cells are left out).
        /// </summary>
        public string FormatRow(params string[] cells)
        {
            var sb = new StringBuilder(Width);
            for (int i = 0; i < Columns.Length; i++)
            {
                sb.Append(Columns[i].Format(cells != null && i < cells.Length ? cells[i] : null));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints the column headers and a rule under them.
        /// </summary>
        public void WriteTableHeader(IPrinter printer)
        {
            printer.Write(FormatRow(Columns.Select(c => c.Text).ToArray()));
            printer.NL();
            printer.Write(new string('-', Width));
            printer.NL();
        }

        public void WriteTableRow(IPrinter printer, params string[] cells)
        {
            printer.Write(FormatRow(cells));
            printer.NL();
        }
    }
}
