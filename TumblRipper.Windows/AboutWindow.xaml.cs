/*
 * Shows the about window. The constructor loads the XAML view and takes its AboutWindowsMv data
 * context. It then fills the registration fields from the licence held in MySettings. Only when no
 * licence is stored does it put a LicenceValidationUserControl into the view model. Two click
 * handlers each pass a web address to Process.Start and report any failure in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TumblRipper.Common;
using TumblRipper.Windows.Views;

// ReSharper disable once CheckNamespace

namespace TumblRipper.Windows
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        private readonly AboutWindowsMv _view;

        public AboutWindow()
        {
            InitializeComponent();

            _view = DataContext as AboutWindowsMv;

            // Must run before the check below, because it is what sets IsRegistered.
            readLicence();

            if (_view.IsRegistered == false)
            {
                _view.MyUserControl = new LicenceValidationUserControl(this);
            }
        }

        /// <summary>
        /// A null licence marks the view unregistered and returns without touching serial or email;
        /// otherwise both are copied from the stored licence.
        /// </summary>
        public void readLicence()
        {
            if (MySettings.Instance.Licence == null)
            {
                _view.IsRegistered = false;
                return;
            }
            _view.IsRegistered = true;
            _view.SerialNumber = MySettings.Instance.Licence.Serial;
            _view.Email = MySettings.Instance.Licence.Email;
        }

        private void clickFB(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(
                        "https://www.facebook.com/tumblRipper/");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening website : " + ex.Message);
            }
        }

        private void clickWebsite(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(
                        "https://www.vendor.example/software/TumblRipper.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening website : " + ex.Message);
            }
        }
    }
}
