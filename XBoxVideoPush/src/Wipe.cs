/*
 * Renders one frame of a left-to-right wipe: a vertical edge moves across Rect, with the end image
 * to its left, the start image to its right and a soft band between them. On frame 0 the end image
 * is drawn once into the cached _bitmap; each frame then rewrites that bitmap's alpha bytes and
 * draws only the revealed part over the start image, so frames must run in order from 0.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace BelviNia
{
    /// <summary>
    /// Wipe transition moves a vertical edge across the page
    /// </summary>
    public class Wipe: Transition
    {
        /// <summary>
        /// Render area
        /// </summary>
        public Rectangle Rect { get; set; }

        ColorMatrix colorMatrix = new ColorMatrix();
        ImageAttributes imageAttributes = new ImageAttributes();
        Bitmap _bitmap;

        /// <summary>
        /// constructor for wipe transition
        /// </summary>
        /// <param name="drawrect">Rendering area</param>

        public Wipe(Rectangle drawrect)
        {
            this.Rect = drawrect;
            this._bitmap = new Bitmap(drawrect.Width, drawrect.Height, PixelFormat.Format32bppArgb);
        }
        ~Wipe()
        {
            this._bitmap.Dispose();
        }
        /// <summary>
        /// Render the Wipe transition on the screen once per frame.
        /// </summary>
        /// <param name="graphics">Graphics context</param>
        /// <param name="start">Start image</param>
        /// <param name="end">End image</param>
        /// <param name="frame">frame number</param>
        /// <param name="transitionframes">total frames</param>
        public void Render(Graphics graphics, Bitmap start, Bitmap end, int frame, int transitionframes)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            // Edge position; with width 600 and 10 frames, frame 3 puts it at 180.
            int sliceline = (Rect.Width * frame) / (transitionframes);
            Rectangle slice = new Rectangle(sliceline, Rect.Y, Rect.Width - sliceline, Rect.Height);
            graphics.DrawImage(start, slice, slice, GraphicsUnit.Pixel);

            if (frame == 0)
            {
                using (Graphics gr = Graphics.FromImage(this._bitmap))
                    gr.DrawImage(end, Rect);
            }
            BitmapData bmd = this._bitmap.LockBits(Rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // The soft band is a sixth of the width, 100 pixels for width 600, and at least 1.
            int wipewidth = Rect.Width / 6;

            if (wipewidth <= 0) wipewidth = 1;

            try
            {

                int LineLength = Math.Abs(bmd.Stride);

                Byte[] argbbuffer = new Byte[LineLength];

                for (int y = 0; y < bmd.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy((IntPtr)((Int64)bmd.Scan0 + y * bmd.Stride), argbbuffer, 0, LineLength);
                    int i = 0;
                    // Bytes are BGRA, so offset 3 is alpha; columns left of the edge are made
                    // opaque.
                    for (; i < sliceline; i++)
                    {
                        argbbuffer[i * 4 + 3] = 255;
                    }
                    // Across the band alpha falls linearly: with the edge at 180 and a 100-pixel
                    // band, column 180 gets 252 and column 279 gets 0; columns beyond the band
                    // keep what they had.
                    for (; i < sliceline + wipewidth && i < bmd.Width; i++)
                    {
                        // format is bgra
                        argbbuffer[i * 4 + 3] = (Byte)((255 * (wipewidth - (i - sliceline) - 1)) / (wipewidth));
                    }
                    System.Runtime.InteropServices.Marshal.Copy(argbbuffer, 0, (IntPtr)((Int64)bmd.Scan0 + y * bmd.Stride), LineLength);
                }

            }
            finally
            {
                this._bitmap.UnlockBits(bmd);
            }
            graphics.CompositingMode = CompositingMode.SourceOver;
            // Only the region up to the band's end is drawn, blended over the start image already
            // on screen.
            Rectangle to = new Rectangle(Rect.X, Rect.Y, sliceline + wipewidth, Rect.Height);
            graphics.DrawImage(_bitmap, to, to, GraphicsUnit.Pixel);
            graphics.Flush();
        }
    }
}
