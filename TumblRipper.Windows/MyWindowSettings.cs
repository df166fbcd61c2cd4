// ReSharper disable once CheckNamespace

namespace TumblRipper.Windows
{
    public class MyWindowSettings
    {
        public int RowHeight { get; set; }
        public int SortCol { get; set; }
        public bool SortAsc { get; set; }

        /// <summary>
        /// Assigns the starting values; until this is called, a new instance holds 0, 0 and false.
        /// </summary>
        public void Default()
        {
            RowHeight = 48;
            SortCol = 4;
            SortAsc = true;
        }
    }
}
