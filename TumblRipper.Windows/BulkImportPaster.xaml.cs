/*
 * Dialog for pasting a list of blogs. Its button copies the text box into Blogs and closes with a
 * true result, so callers read Blogs only after ShowDialog returns true.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace TumblRipper.Windows
{
    /// <summary>
    /// Interaction logic for BulkImportPaster.xaml
    /// </summary>
    public partial class BulkImportPaster : MetroWindow
    {
        public string Blogs { get; set; }
        public BulkImportPaster()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Blogs = txtBlogs.Text;
            this.DialogResult = true;
            this.Close();
        }
    }
}
