/*
 * A pixel rectangle that can test whether it intersects another rectangle and whether it fits
 * within a screen of a given width and height.
 */
namespace Veldalix
{
    // A screen rectangle in pixels, top-left origin.
    public struct SubRect
    {
        public float x;
        public float y;
        public float w;
        public float h;

        public SubRect(float x, float y, float w, float h)
        {
            this.x = x;
            this.y = y;
            this.w = w;
            this.h = h;
        }

        public float Right { get { return x + w; } }
        public float Bottom { get { return y + h; } }

        public bool Overlaps(SubRect o)
        {
            // The comparisons are strict, so rectangles that share only an edge do not overlap:
            // x=0,w=10 against x=10 fails 10 < 10.
            return x < o.Right && o.x < Right && y < o.Bottom && o.y < Bottom;
        }

        public bool InsideScreen(float W, float H)
        {
            return x >= 0f && y >= 0f && Right <= W && Bottom <= H;
        }

        public override string ToString()
        {
            return "(" + x.ToString("0") + "," + y.ToString("0") + " " + w.ToString("0") + "x" + h.ToString("0") + ")";
        }
    }
}
