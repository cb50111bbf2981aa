/*
 * Answers driver commands as a simulated instrument: Answer picks the reply by the command's first
 * token, split at a space or a comma. Identity, WrsFlags, Wrp and TrLine are public fields that
 * tests change before a poll. Eeprom holds 19 blocks of 16 bytes that TRdBulk reads and TWrBulk
 * writes, so blocks written by the driver read back unchanged.
 */
using System.Globalization;
using System.Text;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// Test helper: answers of a healthy instrument (identity, status strings, an EEPROM block store
/// that starts blank) for FakeInstrumentPort. WrsFlags / Wrp set what the next wrs / wrp return.
/// </summary>
internal sealed class Instrument
{
    public string Identity = "gid,mATOS,80072,2.70,123456,1,16388";
    public string WrsFlags = "@@@@@p@@";
    public string Wrp = "";
    public string TrLine = "";
    public readonly byte[][] Eeprom = Enumerable.Range(0, 19).Select(_ => new byte[16]).ToArray();

    public string? Answer(string cmd)
    {
        var name = cmd.Split(' ', ',')[0];
        switch (name)
        {
            case "wgid": return Identity;
            case "wgv": return "gv,Main,80072,2.70,123456";
            case "tgv": return "gvt,TR,80073,2.30,123456";
            case "wrs": return $"WRS,1.0,{WrsFlags},OOA,Rd,MM,0,12.0,0.5,1.000,0.000";
            case "wrp": return Wrp;
            case "T?s": return "T?s,0,@@@@@@";
            case "wfans": return "WFANS,25.0,26.0,1200";
            case "TRdBulk":
            {
                var blk = int.Parse(cmd.Split(' ')[1], CultureInfo.InvariantCulture);
                var sb = new StringBuilder();
                // Each byte goes out as two characters, high nibble then low nibble, each ORed
                // with 0x40; for example 0x5A gives 'E' then 'J'.
                foreach (var b in Eeprom[blk]) sb.Append((char)((b >> 4) | 0x40)).Append((char)((b & 0x0f) | 0x40));
                return $"TRdBulk,{blk},{sb}";
            }
            case "TWrBulk":
            {
                // Skips the seven-letter command name and its separator, then splits the block
                // number from the encoded data.
                var p = cmd.Substring(8).Split(',');
                var blk = int.Parse(p[0], CultureInfo.InvariantCulture);
                // Reverses the TRdBulk encoding and keeps only the low four bits of each
                // character.
                for (var i = 0; i < 16; i++) Eeprom[blk][i] = (byte)(((p[1][2 * i] & 0x0f) << 4) | (p[1][2 * i + 1] & 0x0f));
                return "\u0001";
            }
            default:
                // Any other command starting with "tr" gets TrLine once a test has set it; every
                // other unknown command gets character 1.
                if (name.StartsWith("tr", StringComparison.Ordinal) && TrLine.Length > 0) return TrLine;
                return "\u0001";
        }
    }
}
