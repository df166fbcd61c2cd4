/*
 * Modal login dialog. The button sets DialogResult to true, which in WPF closes the window and
 * makes ShowDialog return true, so callers then read the text boxes.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace TumblRipper.Windows.Importer
{
    /// <summary>
    /// Interaction logic for ImporterCredentials.xaml
    /// </summary>
    public partial class ImporterCredentials : MetroWindow
    {
        public ImporterCredentials()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
