// Stand-in for XTextFormatterEx2, an extension of PDFsharp's XTextFormatter that no package
// registry serves. Written from its callers in PdfReportCreator: only the members they use.
// Lines are word-wrapped to the layout rectangle's width and spaced by LayoutOptions.Spacing.
using System.Collections.Generic;
using System.Text;

namespace PdfSharp.Drawing.Layout
{
    public class XTextFormatterEx2
    {
        public enum SpacingMode { Absolute }

        public struct LayoutOptions
        {
            // Line height in points.
            public float Spacing;
            public SpacingMode SpacingMode;
        }

        readonly XGraphics gfx;
        readonly LayoutOptions options;

        public XParagraphAlignment Alignment { get; set; }

        public XTextFormatterEx2(XGraphics gfx, LayoutOptions options)
        {
            this.gfx = gfx;
            this.options = options;
        }

        // The lines the text breaks into in the given width: at line breaks, between words, and
        // inside a word longer than the width.
        List<string> Wrap(string text, XFont font, double width)
        {
            List<string> lines = new List<string>();
            foreach (string paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                StringBuilder line = new StringBuilder();
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (gfx.MeasureString(candidate, font).Width <= width)
                    {
                        line.Clear().Append(candidate);
                        continue;
                    }
                    if (line.Length > 0)
                        lines.Add(line.ToString());
                    line.Clear();
                    foreach (char c in word)
                    {
                        if (line.Length > 0 && gfx.MeasureString(line.ToString() + c, font).Width > width)
                        {
                            lines.Add(line.ToString());
                            line.Clear();
                        }
                        line.Append(c);
                    }
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        /// <summary>
        /// Measures the text in the rectangle's width: the height all its lines need, and the
        /// index of the last character whose line still fits in the rectangle's height.
        /// </summary>
        public void PrepareDrawString(string text, XFont font, XRect layoutRectangle, out int lastFittingChar, out double neededHeight)
        {
            List<string> lines = Wrap(text, font, layoutRectangle.Width);
            neededHeight = lines.Count * options.Spacing;
            int fitting = (int)(layoutRectangle.Height / options.Spacing);
            if (fitting >= lines.Count)
            {
                lastFittingChar = (text ?? "").Length - 1;
                return;
            }
            lastFittingChar = -1;
            for (int i = 0; i < fitting; i++)
                lastFittingChar += lines[i].Length + 1;
        }

        /// <summary>
        /// Draws the wrapped lines from the rectangle's top, each aligned by Alignment.
        /// </summary>
        public void DrawString(string text, XFont font, XBrush brush, XRect layoutRectangle, XStringFormat format)
        {
            XStringFormat lineFormat = Alignment == XParagraphAlignment.Center ? XStringFormats.TopCenter
                : Alignment == XParagraphAlignment.Right ? XStringFormats.TopRight : XStringFormats.TopLeft;
            double y = layoutRectangle.Y;
            foreach (string line in Wrap(text, font, layoutRectangle.Width))
            {
                gfx.DrawString(line, font, brush, new XRect(layoutRectangle.X, y, layoutRectangle.Width, options.Spacing), lineFormat);
                y += options.Spacing;
            }
        }
    }
}
