/*
 * Wraps WinForms file, folder and message-box dialogs behind IDialogHelper, and toggles the WPF
 * wait cursor for busy states. Each dialog method shows its dialog modally and returns the chosen
 * path, or an empty string if the user does not press OK. ShowMessageBox converts the app's own
 * button and icon enums to WinForms values and maps the WinForms result back, so callers never
 * handle DialogResult.
 */
using GalraNo.AuditMessageRecovery.Contracts;
using System;
using System.Windows.Forms;

namespace GalraNo.AuditMessageRecovery.Common
{
    public class DialogHelper : IDialogHelper
    {
        /// <summary>
        /// Returns string.Empty on cancel, so callers should test for empty rather than null.
        /// </summary>
        public string FolderBrowserDialog(Environment.SpecialFolder root, bool showNewFolder, string description = "")
        {
            string selectedPath = string.Empty;
            FolderBrowserDialog folderDialog = new FolderBrowserDialog()
            {
                ShowNewFolderButton = showNewFolder,
                RootFolder = root,
                Description = description
            };
            if (folderDialog.ShowDialog() == DialogResult.OK)
                selectedPath = folderDialog.SelectedPath;
            return selectedPath;
        }

        public string OpenFileDialog(string defaultPath, string filter)
        {
            string selectedPath = string.Empty;
            // RestoreDirectory puts the process's current directory back once the dialog closes,
            // so browsing does not change how relative paths resolve elsewhere.
            OpenFileDialog ofd = new OpenFileDialog()
            {
                InitialDirectory = defaultPath,
                Filter = filter,
                RestoreDirectory = true
            };
            if (ofd.ShowDialog() == DialogResult.OK)
                selectedPath = ofd.FileName;
            return selectedPath;
        }

        /// <summary>
        /// With SaveFileDialog's default AddExtension, defaultExt is appended when the user types a
        /// name without an extension.
        /// </summary>
        public string SaveFileDialog(string defaultPath, string title, string filter, string defaultFileName = "", string defaultExt = "")
        {
            SaveFileDialog sfd = new SaveFileDialog()
            {
                InitialDirectory = defaultPath,
                Filter = filter,
                Title = title,
                FileName = defaultFileName,
                DefaultExt = defaultExt
            };
            string selectedFilePath = string.Empty;
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                selectedFilePath = sfd.FileName;
            }
            return selectedFilePath;
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole WPF application, so SetIdleState must follow
        /// every call, for example in a finally block, or the wait cursor stays.
        /// </summary>
        public void SetBusyState()
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        }

        public void SetIdleState()
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        #region Message box

        /// <summary>
        /// A button value outside the four handled cases shows no box at all and returns Ok.
        /// </summary>
        public NgMessageBoxResult ShowMessageBox(string message, string title,
            NgMessageBoxButtons buttons, NgIconType iconType)
        {
            var dialogIconType = GetDialogIconType(iconType);
            switch (buttons)
            {
                case NgMessageBoxButtons.Ok:
                    return GetDialogResult(MessageBox.Show(message, title, MessageBoxButtons.OK, dialogIconType));
                case NgMessageBoxButtons.OkCancel:
                    return GetDialogResult(MessageBox.Show(message, title, MessageBoxButtons.OKCancel, dialogIconType));
                case NgMessageBoxButtons.YesNo:
                    return GetDialogResult(MessageBox.Show(message, title, MessageBoxButtons.YesNo, dialogIconType));
                case NgMessageBoxButtons.YesNoCancel:
                    return GetDialogResult(MessageBox.Show(message, title, MessageBoxButtons.YesNoCancel, dialogIconType));
                default:
                    return NgMessageBoxResult.Ok;
            }
        }

        /// <summary>
        /// Any result other than OK, Yes, No or Cancel, such as Abort or None, is reported as Ok.
        /// </summary>
        private NgMessageBoxResult GetDialogResult(DialogResult result)
        {
            switch (result)
            {
                case DialogResult.OK:
                    return NgMessageBoxResult.Ok;
                case DialogResult.Yes:
                    return NgMessageBoxResult.Yes;
                case DialogResult.No:
                    return NgMessageBoxResult.No;
                case DialogResult.Cancel:
                    return NgMessageBoxResult.Cancel;
                default:
                    return NgMessageBoxResult.Ok;
            }
        }

        /// <summary>
        /// Error and Hand both map to MessageBoxIcon.Hand, and an unrecognised value falls back to
        /// Warning.
        /// </summary>
        private MessageBoxIcon GetDialogIconType(NgIconType iconType)
        {
            switch (iconType)
            {
                case NgIconType.Error:
                    return MessageBoxIcon.Hand;
                case NgIconType.Information:
                    return MessageBoxIcon.Information;
                case NgIconType.Question:
                    return MessageBoxIcon.Question;
                case NgIconType.Warning:
                    return MessageBoxIcon.Warning;
                case NgIconType.Hand:
                    return MessageBoxIcon.Hand;
                default:
                    return MessageBoxIcon.Warning;
            }
        }

        #endregion
    }
}
