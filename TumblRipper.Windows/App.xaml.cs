/*
 * Starts the application: sets WPF's default language to the current culture, switches to explicit
 * shutdown so closing windows does not end the process, hooks the unhandled-exception handler and
 * shows the main window. An unhandled exception is logged and shown, the log result is passed to
 * the bug-reporter executable beside the app, and the app then shuts down. UpdateURI selects the
 * update feed that UpdateFoundWindow uses and defaults to the stable one.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using TumblRipper.Common.lib;

namespace TumblRipper.Windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        internal static readonly string UpdateURIBeta = "https://updates.example/tumblripper/3/beta";
        internal static readonly string UpdateURIStable = "https://updates.example/tumblripper/3/stable";
        /// <summary>
        /// Mutable: whichever feed is set here is the one later update checks use.
        /// </summary>
        internal static string UpdateURI = UpdateURIStable;

        private static ErrorLog Logger;

        private async void App_Startup(object sender, StartupEventArgs e)
        {
            // Without this override WPF elements format dates and numbers as en-US instead of the
            // user's culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(
               typeof(FrameworkElement),
               new FrameworkPropertyMetadata(
                   XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // From here on the process only ends through an explicit Shutdown call, such as the
            // one in the exception handler.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;


            Logger = new ErrorLog();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;


            var w = new MainWindow();
            w.Show();


        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var ex = (Exception)e.ExceptionObject;
                var result = Logger.LogError(ex);
                MessageBox.Show("Error:\n" +  ex.Message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                var p = new Process
                {
                    EnableRaisingEvents = false,
                    StartInfo =
                    {
                        FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TumblRipper.Windows.BugReporter.exe"), Arguments = result
                    }
                };
                p.Start();
                p.WaitForExit();
            }
            finally
            {
                // Shutdown runs in finally so the process ends even if logging, the message box or
                // starting the reporter throws.
                Current.Shutdown();
            }
        }
    }
}
