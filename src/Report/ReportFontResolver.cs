using System.IO;
using PdfSharp.Fonts;

namespace CytaVel.Report
{
    /// <summary>
    /// Fonts for the PDF reports. On Windows PDFsharp takes Arial from the Windows fonts folder;
    /// where that fails, this resolver gives Liberation Sans (Arial's metrics) from the system's
    /// font folder.
    /// </summary>
    public class ReportFontResolver : IFontResolver
    {
        const string FontDir = "/usr/share/fonts/truetype/liberation/";

        public static void Register()
        {
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            if (GlobalFontSettings.FallbackFontResolver == null)
                GlobalFontSettings.FallbackFontResolver = new ReportFontResolver();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string file = FontDir + (isBold ? "LiberationSans-Bold.ttf" : "LiberationSans-Regular.ttf");
            return File.Exists(file) ? new FontResolverInfo(file, false, isItalic) : null;
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }
    }
}
