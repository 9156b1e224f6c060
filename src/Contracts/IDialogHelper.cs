/*
 * Declares the dialog and busy-cursor operations that DialogHelper implements. The file and folder
 * methods return the chosen path, and ShowMessageBox uses the app's own button, icon and result
 * enums.
 */
using System;
using GalraNo.AuditMessageRecovery.Views;

namespace GalraNo.AuditMessageRecovery.Contracts
{
    public interface IDialogHelper
    {
        string OpenFileDialog(string defaultPath, string filter);
        string SaveFileDialog(string defaultPath, string title, string filter, string defaultFileName = "", string defaultExt = "");
        string FolderBrowserDialog(Environment.SpecialFolder root, bool showNewFolder, string description = "");
        NgMessageBoxResult ShowMessageBox(string message, string title,
            NgMessageBoxButtons buttons, NgIconType iconType);
        void SetBusyState();
        void SetIdleState();
    }
}
