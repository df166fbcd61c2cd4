// STAND-IN for the WindowsAPICodePack package, which is not served here: the folder picker hands
// on to WinForms' FolderBrowserDialog. Only the members the program calls.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    /// <summary>
    /// The program uses it only as a folder picker.
    /// </summary>
    public class CommonOpenFileDialog : System.IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string DefaultDirectory { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = InitialDirectory ?? DefaultDirectory ?? "" })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }

        /// <summary>
        /// The picker's own dialog is already released when ShowDialog returns.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
