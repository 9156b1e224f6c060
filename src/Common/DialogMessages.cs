/*
 * Holds the user-facing text for export, import, move and load outcomes, all as compile-time
 * constants. A \n in a message starts a new line in the message box, and \n\n leaves a blank line
 * before a recommendations block. The three export-count entries are composite format strings, so
 * their {0} must be filled with string.Format before display. Because these are const, other
 * assemblies copy the values at compile time and must be rebuilt to pick up a changed text.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalraNo.AuditMessageRecovery.Common
{
    public class DialogMessages
    {
        /// <summary>
        /// Default title text for message boxes.
        /// </summary>
        public const string DefaultMessageDialogTitle = "GalraNo";
        public const string FileImportWarningMessage = "Importing the same file again may result in duplicate messages in the Failed queue.\nPlease ensure the file has not been processed previously.";
        public const string UnableToImportFileMessage = "The selected file is not valid and cannot be imported.";
        public const string CorruptedFileContentMessage = "The selected file contains invalid or corrupted content and cannot be imported.";
        public const string MissingDataFileMessage = "One or more data files referenced by the selected file are missing.\nPlease ensure the entire export folder (the .txt file and its accompanying sub-folder) was transferred together.";
        public const string IntegrityCheckFailedMessage = "The selected file's content does not match its expected checksum. It may have been altered or corrupted during transfer.";
        public const string SchemaVersionMismatchMessage = "The selected file was exported by a newer version of this tool.\nPlease update the application before importing this file.";
        public const string AlreadyImportedFileMessage = "The selected file has already been imported and cannot be imported again.";
        public const string SelectExportFolder = "Select an export folder.";
        public const string EmptyQueueMessage = "There are no messages to export from the selected queue.";
        public const string DestinationQueueRequiredMessage = "Please select a destination queue.";
        public const string MoveMessageConfirmationMessage = "The selected message(s) will be moved to the chosen queue.\nDo you want to proceed?";
        public const string MessageExportConfirmationMessage = "The selected audit log message(s) will be deleted after they are exported.\nDo you want to proceed?";
        public const string MessageExportFailedErrorMessage = "An error occurred while exporting the message(s) from the selected queue.\nPlease contact Technical Support.";
        public const string MessageImportFailedErrorMessage = "An error occurred while importing message(s) from the selected file.\nPlease contact Technical Support.";
        public const string LoadMessageFailedErrorMessage = "An error occurred while loading audit message(s) from MSMQ.\nPlease contact Technical Support.";
        public const string MoveQueueErrorMessage = "An error occurred while moving the message(s).\nPlease contact Technical Support.";
        /// <summary>
        /// Describes partial success: the export finished but the delete did not, so the exported
        /// messages may still be in the queue.
        /// </summary>
        public const string DeleteMessagesFailedMessage = "The message(s) were exported successfully, but failed to delete from the selected queue.\nPlease contact Technical Support.";
        public const string SuccessfullyExportedMessage = "Export completed successfully.";
        public const string MoveMessageSuccessMessage = "The message(s) were moved to the destination queue successfully.";
        public const string FileImportSuccessMessage = "The message(s) were imported successfully.";

        /// <summary>
        /// The bullets are literal • characters inside the string, not list markup.
        /// </summary>
        public const string FileIntegrityFailedDuringTransferMessage = "The file's content hash does not match what was recorded at export time.\n\nThis usually means the file was corrupted or altered during transfer.\n\nRecommendations:\n• Re-export from the source system\n• Use secure transfer (SFTP, encrypted USB) instead of email\n• Disable real-time antivirus scanning during file transfer";

        public const string DecryptionFailedMessage = "The file could not be decrypted. This usually means the export and import are running on different machines or user accounts.\n\nRecommendations:\n• Ensure both the export and import machines are in the same domain\n• Check that Windows Security settings are consistent between machines\n• Re-export from the target machine if possible\n• If exporting from a different user account, ensure that user account has the same security context";

        /// <summary>
        /// Carries the same meaning as SchemaVersionMismatchMessage but adds an explicit action
        /// line.
        /// </summary>
        public const string SchemaVersionNewerMessage = "The selected file was exported by a newer version of this tool.\n\nAction: Please update this application to the latest version before importing this file.";

        // Export count messages
        public const string ExportCountValidationMessage = "Please enter a valid message count (must be a number greater than or equal to 1).";
        /// <summary>
        /// {0} appears twice and is filled by one argument, so a queue of 12 reads "Queue has 12
        /// message(s). Export all 12 message(s)?".
        /// </summary>
        public const string ExportCountExceedsQueueMessage = "The count exceeds the number of available messages in the queue.\n\n" +
            "Queue has {0} message(s). Export all {0} message(s)?";
        /// <summary>
        /// Expects the chosen export count as {0}.
        /// </summary>
        public const string ExportConfirmationWithCountMessage = "Export {0} message(s)? These messages will be deleted after export.\n\n" +
            "Do you want to proceed?";
    }

}
