/*
 * Wraps a folder-picker dialog and folder creation. The string overload starts the dialog at the
 * given folder only if it exists, and returns the chosen path, or null on cancel. The TextBox
 * overload writes a chosen path back into the box.
 */
using System.Windows.Forms;
using System.IO;

namespace Dalrarel.iXare.Tools
{
    static class FolderAssistor
    {
        internal static string Select(string folder)
        {
            using (FolderBrowserDialog folderDlg = new FolderBrowserDialog())
            {
                if (Directory.Exists(folder))
                {
                    folderDlg.SelectedPath = folder;
                }

                if (folderDlg.ShowDialog() == DialogResult.OK)
                {
                    return folderDlg.SelectedPath;
                }
            }
            return null;
        }

        internal static bool Select(TextBox folderText)
        {
            string folder = Select(folderText.Text);
            if (folder != null)
            {
                folderText.Text = folder;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the folder already existed or exists after the create call.
        /// </summary>
        internal static bool CreateFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                return Directory.Exists(folder);
            }
            return true;
        }
    }
}
