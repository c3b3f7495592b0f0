namespace JJKCards.Terrain
{
    /// <summary>A rectangle of carve-grid cells: corner cell X, Y and size W x H, in cells.</summary>
    internal struct CarveRect
    {
        public int X, Y, W, H;

        /// <summary>
        /// X, Y is the minimum corner cell; a 2 x 3 rect spans six cells.
        /// </summary>
        public CarveRect(int x, int y, int w, int h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }
    }
}
