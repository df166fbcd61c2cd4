using TumblRipper.Common;

namespace TumblRipper.Windows
{
    /// <summary>
    /// Shows the status of the site being ripped.
    /// </summary>
    public partial class RipperStatusWindow
    {
        public RipperStatusWindow(RipperStatusObject status)
        {
            InitializeComponent();
            DataContext = status;
        }
    }
}
