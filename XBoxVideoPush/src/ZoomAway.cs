/*
 * Fades the start image out over the end image while enlarging and lightening it, so it appears to
 * fly past the viewer.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace BelviNia
{
    public class ZoomAway : Transition
    {
        public Rectangle Rect { get; set; }

        ColorMatrix colorMatrix = new ColorMatrix();
        ImageAttributes imageAttributes = new ImageAttributes();

        public ZoomAway(Rectangle drawrect)
        {
            this.Rect = drawrect;
        }
        public void Render(Graphics graphics, Bitmap start, Bitmap end, int frame, int transitionframes)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.DrawImage(end, Rect);
            // Opacity falls as the square of the remaining fraction: with 10 frames, frame 5 gives
            // 25/100 = 0.25.
            colorMatrix.Matrix33 = (float)((transitionframes - frame) * (transitionframes - frame)) / (transitionframes * transitionframes);
            float val = (0.5f * (frame)) / (transitionframes);
            colorMatrix[4, 0] = val;
            colorMatrix[4, 1] = val;
            colorMatrix[4, 2] = val;
            imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default,
                            ColorAdjustType.Bitmap);
            // The source crop shrinks toward the centre as size grows; width 900, 10 frames, frame
            // 4 gives size 5/11 and offset 136, so a 628-wide crop fills Rect.
            double size = (frame + 1) / (double)(transitionframes + 1);
            int imgoffset_x = (int)((start.Width / 3) * size);
            int imgoffset_y = (int)((start.Height / 3) * size);
            graphics.DrawImage(start, Rect, imgoffset_x, imgoffset_y, start.Width - imgoffset_x * 2, start.Height - imgoffset_y * 2
                , GraphicsUnit.Pixel, imageAttributes);
            graphics.Flush();
        }

    }
}
