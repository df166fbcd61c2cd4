/*
 * Sends the trimmed email and serial to LicenceValidation.Validate on a worker thread and keeps
 * the button disabled until it answers. A refusal shows a message and leaves the settings
 * untouched. An acceptance stores both in MySettings, saves them, asks for a restart and closes
 * the owner window.
 */
using System.Threading.Tasks;
using System.Windows;
using TumblRipper.Common;

namespace TumblRipper.Windows
{
    /// <summary>
    /// Email and serial, checked by the licence server; stored only when accepted.
    /// </summary>
    public partial class LicenceValidationUserControl
    {
        private readonly Window _owner;

        public LicenceValidationUserControl(Window owner)
        {
            InitializeComponent();
            _owner = owner;
        }

        private async void btnValidateClick(object sender, RoutedEventArgs e)
        {
            var email = TxtEmail.Text.Trim();
            var serial = TxtSerial.Text.Trim();
            BtnValidate.IsEnabled = false;
            // The await resumes on the UI thread, so the button and message boxes below can be
            // touched directly.
            var accepted = await Task.Run(() => LicenceValidation.Validate(email, serial));
            BtnValidate.IsEnabled = true;
            if (!accepted)
            {
                MessageBox.Show("This licence was refused. Check the email and serial.", "Register");
                return;
            }

            MySettings.Instance.Licence = new Licence { Email = email, Serial = serial };
            MySettings.Instance.SaveSettings();
            MessageBox.Show("Thank you! Please restart TumblRipper.", "Register");
            _owner.Close();
        }
    }
}
