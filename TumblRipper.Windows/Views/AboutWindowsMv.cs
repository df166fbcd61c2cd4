/*
 * Holds the About window's licence state for binding: registration flag, serial, email, and the
 * control shown for entering a licence. IsRegistered is a plain property and raises no change
 * event; the others notify through Set.
 */
using TumblRipper.Common;

namespace TumblRipper.Windows.Views
{
    public class AboutWindowsMv : NotifyingObject
    {
        private string _serialNumber;
        private string _email;
        private object _myUserControl;

        public bool IsRegistered { get; set; }
        public string SerialNumber { get => _serialNumber; set => Set(ref _serialNumber, value); }
        public string Email { get => _email; set => Set(ref _email, value); }

        /// <summary>
        /// The licence entry, shown only to unregistered users.
        /// </summary>
        public object MyUserControl { get => _myUserControl; set => Set(ref _myUserControl, value); }
    }
}
