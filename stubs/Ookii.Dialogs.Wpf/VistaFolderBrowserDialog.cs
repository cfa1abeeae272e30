// Stand-in for Ookii.Dialogs.Wpf (not the real library), written for this project.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Folder picker, handed on to WPF's own OpenFolderDialog. SelectedPath is the starting folder
    /// when set before ShowDialog, and the chosen folder after it returns true.
    /// </summary>
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog();
            if (!string.IsNullOrEmpty(SelectedPath))
            {
                dialog.InitialDirectory = SelectedPath;
            }

            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                SelectedPath = dialog.FolderName;
            }

            return result;
        }
    }
}
