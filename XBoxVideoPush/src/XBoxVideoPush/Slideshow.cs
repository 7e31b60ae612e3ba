/*
 * Draws slides into bitmaps with GDI+. Slide.Render downloads the slide's image and stretches it
 * to the requested size, or starts a blank bitmap when there are only text boxes. It then fills
 * the background colour on image-less slides and draws each TextBox. TextBox.Render picks a font
 * by shrinking it until the text fits its rectangle, using DrawHelpers. The Equals overloads
 * compare text boxes and rectangles field by field.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Drawing;

namespace BelviNia.XBoxVideoPush
{
    public class DrawHelpers
    {
        /// <summary>
        /// ColorTranslator.FromHtml accepts forms such as '#FF0000' or a colour name; text it
        /// cannot parse throws, and the colour falls back to white with a warning.
        /// </summary>
        public static Brush BrushFromString(string str)
        {
            Brush brush = null;
            try
            {
                brush = new SolidBrush(ColorTranslator.FromHtml(str));
            }
            catch (Exception)
            {
                Logger.Default.LogWarning("WARNING: Invalid color: {0}", str);
                brush = new SolidBrush(Color.White);
            }
            return brush;
        }

        /// <summary>
        /// Starts with a font size equal to the box height in points and shrinks it by 10% per pass
        /// until the measured text fits the box in both directions and every character fits.
        /// Example: a height of 100 tries 100, 90, 81, 72.9 and so on. Each discarded font is
        /// disposed; the returned one is disposed by the caller.
        /// </summary>
        internal static Font FindBestFitFont(Graphics g, string text, string FontName, FontStyle style, Size proposedSize)
        {
            // Compute actual size, shrink if needed
            Font bestFont = new Font(FontName, proposedSize.Height, style);
            while (true)
            {
                int charsFitted;
                int linesFilled;
                SizeF calculatedSize = g.MeasureString(text, bestFont, proposedSize, StringFormat.GenericTypographic, out charsFitted, out linesFilled);

                // Test it for limiting cases
                if (calculatedSize.Height <= proposedSize.Height && calculatedSize.Width <= proposedSize.Width && text.Length <= charsFitted)
                {
                    // The desired configuration is achieved
                    return bestFont;
                }
 
                // Shrink the font by ~10%
                Font previousFont = bestFont;
                bestFont = new Font(bestFont.Name, (float)(bestFont.Size * 0.9), bestFont.Style);
                previousFont.Dispose();
            }
        }
    }
    
    public class TextRectangle
    {
        public float x { get; set; }
        public float y { get; set; }
        public float w { get; set; }
        public float h { get; set; }

        /// <summary>
        /// Exact float comparison on all four values; this is an overload, so it does not change
        /// object.Equals or ==.
        /// </summary>
        public bool Equals(TextRectangle other)
        {
            return x == other.x && y == other.y && w == other.w && h == other.h;
        }
    }

    public class TextBox
    {
        public TextRectangle bounding { get; set; }
        public string text { get; set; }
        public string font { get; set; }
        public string style { get; set; }
        public string color { get; set; }

        public TextBox()
        {
            // Starting every string at empty lets Equals call Equals on this object's strings
            // without a null check.
            color = style = font = text = "";
        }
        public bool Equals(TextBox other)
        {
            if (other == null)
                return false;
            return text.Equals(other.text) &&
                font.Equals(other.font) && 
                color.Equals(other.color) &&
                style.Equals(other.style) &&
                bounding.Equals(other.bounding);
        }
        internal void Render(Graphics g)
        {
            // The float bounds are truncated to whole pixels, e.g. x = 10.7 draws from 10.
            Rectangle r = new Rectangle((int)bounding.x, (int)bounding.y, (int)bounding.w, (int)bounding.h);

            // The default is written back into the font property, so after rendering, a box that
            // had no font compares as 'Arial'.
            if (string.IsNullOrEmpty(font))
                font = "Arial";
            FontStyle fs = FontStyle.Regular;
            if (!string.IsNullOrEmpty(style))
            {
                // Style words are matched case-insensitively as substrings and combined, so 'Bold
                // Italic' yields Bold | Italic; unknown words are ignored.
                string s = style.ToUpper();
                if (s.Contains("BOLD"))
                    fs |=  FontStyle.Bold;
                if (s.Contains("ITALIC"))
                    fs |= FontStyle.Italic;
                if (s.Contains("UNDERLINE"))
                    fs |= FontStyle.Underline;
            }
            Font f = DrawHelpers.FindBestFitFont(g, text, font, fs, new Size(r.Width, r.Height));
            Brush b = DrawHelpers.BrushFromString(color);
            // Text is centred horizontally only; vertical alignment stays at the top of the box.
            StringFormat sfmt = new StringFormat(StringFormat.GenericTypographic);
            sfmt.Alignment = StringAlignment.Center;

            g.DrawString(text, f, b, r, sfmt);
            f.Dispose();
            b.Dispose();
            sfmt.Dispose();
        }
    }

    public class Slide : IDisposable
    {
        public string url { get; set; }
        public DateTime modified { get; set; }
        public string bgcolor { get; set; }
        public List<TextBox> textboxes { get; set; }

        internal Bitmap bitmap { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern: the bitmap is released only when called from Dispose, and the
        /// reference is cleared either way; a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (bitmap == null)
                return;
            if (disposing)
            {
                bitmap.Dispose();
            }
            bitmap = null;
        }

        /// <summary>
        /// Any previous bitmap is disposed first. An image slide downloads its url with a 30000
        /// timeout and draws the image stretched to w by h; if that fails, the slide keeps no
        /// bitmap and its text boxes are not drawn. A text-only slide starts from a new w by h
        /// bitmap, and a slide with neither is left without a bitmap.
        /// </summary>
        internal void Render(int w, int h)
        {
            if (bitmap != null)
            {
                bitmap.Dispose();
                bitmap = null;
            }

            if (!string.IsNullOrEmpty(url))
            {
                Logger.Default.LogInfo("Loading {0}", url);
                // download an image
                try
                {
                    using (Stream ms = DataLoader.DownloadStream(url, 30000))
                    {
                        if (ms != null)
                        {
                            // The downloaded image is copied into a bitmap of exactly w by h, so
                            // the source image can be disposed right after.
                            Bitmap tempimage = new Bitmap(ms, true);
                            if (tempimage != null)
                            {
                                bitmap = new Bitmap(w, h);

                                using (Graphics g = Graphics.FromImage(bitmap))
                                {
                                    g.DrawImage(tempimage,new Rectangle(0, 0, w, h));
                                    g.Flush();
                                }
                                tempimage.Dispose();

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.LogWarning("WARNING: Exception loading image {0}, {1}", url, ex.Message);
                }
                if (bitmap == null)
                    return;
            }
            else if (textboxes != null)
            {
                // create a blank slide
                bitmap = new Bitmap(w, h);
            }
            else
                return;

            if (textboxes != null)
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // The background colour is painted only on slides without an image, so it
                    // never covers a downloaded picture.
                    if (string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(bgcolor))
                    {
                        Brush b = DrawHelpers.BrushFromString(bgcolor);

                        if (b != null)
                        {
                            g.FillRectangle(b, 0, 0, w, h);
                            b.Dispose();
                        }
                    }

                    if (textboxes != null)
                    {
                        foreach (TextBox tb in textboxes)
                            tb.Render(g);
                    }

                    g.Flush();
                }
            }
        }
    };
}
