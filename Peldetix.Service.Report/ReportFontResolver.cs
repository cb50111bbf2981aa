/*
 * PDFsharp finds no fonts by itself on Linux. Every family the report asks for is served from the
 * DejaVu Sans files of the Debian package fonts-dejavu-core; italic is simulated because that
 * package ships no oblique face.
 */
using PdfSharp.Fonts;

namespace Peldetix.Service.Report;

internal sealed class ReportFontResolver : IFontResolver
{
    public const string FontFolder = "/usr/share/fonts/truetype/dejavu";
    private const string RegularFace = "DejaVuSans";
    private const string BoldFace = "DejaVuSans-Bold";

    private static readonly object InstallLock = new();

    /// <summary>
    /// PDFsharp takes one resolver per process; one set before (by the host) is kept.
    /// </summary>
    public static void Install()
    {
        lock (InstallLock)
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new ReportFontResolver();
            }
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        return new FontResolverInfo(bold ? BoldFace : RegularFace, false, italic);
    }

    public byte[] GetFont(string faceName)
    {
        var path = Path.Combine(FontFolder, faceName + ".ttf");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Font for the PDF report not found (Debian package fonts-dejavu-core).", path);
        }

        return File.ReadAllBytes(path);
    }
}
