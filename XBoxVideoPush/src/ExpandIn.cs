using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace BelviNia
{
    public  class ExpandIn : Transition
    {
        public Rectangle Rect { get; set; }

        public ExpandIn(Rectangle drawrect)
        {
            this.Rect = drawrect;

        }
        public void Render(Graphics graphics, Bitmap start, Bitmap end, int frame, int transitionframes)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.DrawImage(start, Rect);
            // Width reaches the full Rect width at frame transitionframes-1. Width 800 with 10
            // frames at frame 4 gives 400, drawn centred at x=200 from the Rect's left edge.
            int width = (Rect.Width * (frame + 1)) / (transitionframes);
            graphics.DrawImage(end, Rect.X + (Rect.Width - width) / 2F, Rect.Y, width, Rect.Height);
            graphics.Flush();
        }

    }
}
