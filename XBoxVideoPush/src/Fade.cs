using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace BelviNia
{
    /// <summary>
    /// Fade transition.
    /// </summary>
    public class Fade : Transition
    {
        /// <summary>
        /// Rendering area
        /// </summary>
        public Rectangle Rect { get; set; }

        /// <summary>
        /// Color matrix for darkening and fading out the old screen
        /// </summary>
        ColorMatrix colorMatrix = new ColorMatrix();
        
        /// <summary>
        /// Color matrix for brightening the new screen from dark
        /// </summary>
        ColorMatrix colorMatrixBright = new ColorMatrix();

        ImageAttributes imageAttributes = new ImageAttributes();

        /// <summary>
        /// The constructor receives an argument of where the transition should be played.
        /// </summary>
        /// <param name="drawrect">Area to draw</param>
        public Fade(Rectangle drawrect)
        {

            this.Rect = drawrect;

        }
        /// <summary>
        /// Render the Fade transition on the screen once per frame.
        /// </summary>
        /// <param name="graphics">Graphics context</param>
        /// <param name="start">Start image</param>
        /// <param name="end">End image</param>
        /// <param name="frame">frame number</param>
        /// <param name="transitionframes">total frames</param>
        public void Render(Graphics graphics, Bitmap start, Bitmap end, int frame, int transitionframes)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The row-4 entries of a ColorMatrix are added to R, G and B. The new image goes from
            // -0.8 (darkened) at frame 0 to 0 at the last frame. With 10 frames, frame 5 gives
            // -0.4.
            float val = -0.8f + ((0.8f * frame) / (transitionframes));
            colorMatrixBright[4, 0] = val;
            colorMatrixBright[4, 1] = val;
            colorMatrixBright[4, 2] = val;
            // One ImageAttributes is reused for both draws, so its matrix must be reset before
            // each DrawImage. The end image is drawn first so the old image fades over it.
            imageAttributes.SetColorMatrix(colorMatrixBright, ColorMatrixFlag.Default,
                            ColorAdjustType.Bitmap);
            graphics.DrawImage(end, Rect, 0, 0, end.Width, end.Height, GraphicsUnit.Pixel, imageAttributes);
            // This mirrors the new image: the old image goes from 0 at frame 0 to -0.8 at the last
            // frame.
            val = -0.8f - val;
            colorMatrix[4, 0] = val;
            colorMatrix[4, 1] = val;
            colorMatrix[4, 2] = val;
            // Old-image alpha is 1 - (frame+1)/(transitionframes+1). With 10 frames it is
            // 10/11≈0.91 at frame 0 and exactly 0 at frame 10.
            colorMatrix[3, 3] = 1.0f - ((1.0f * (frame + 1)) / (transitionframes + 1));
            imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default,
                ColorAdjustType.Bitmap);
            graphics.DrawImage(start, Rect, 0, 0, start.Width, start.Height, GraphicsUnit.Pixel, imageAttributes);
            graphics.Flush();
        }

    }
}
