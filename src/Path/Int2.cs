namespace VALRORIO.Path
{
    /// <summary>
    /// A pair of whole path distances, one per axis.
    /// </summary>
    internal struct Int2
    {
        public int x;
        public int y;

        public bool IsZero
        {
            get { return x == 0 && y == 0; }
        }

        public Int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
