/*
 * Contract for drawing one frame of a transition between two bitmaps.
 */
using System.Drawing;

namespace BelviNia
{
    public interface Transition
    {
        void Render(Graphics g, Bitmap start, Bitmap end, int frame, int transitionframes);
    }

}
