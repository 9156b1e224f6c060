using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalraNo.AuditMessageRecovery.Contracts
{
    /// <summary>
    /// Adds view model mapping and file splitting on top of IAuditFileManager.
    /// </summary>
    public interface IAuditFileService
    {
        /// <summary>
        /// Export outgoing queue messages to a file
        /// </summary>
        /// <param name="fileFullPath">File location where the messages will be exported</param>
        /// <param name="parentQueue">Parent queue view model</param>
        /// <param name="maxMessagesPerFile">Maximum number of messages per single file</param>
        /// <param name="messageCountToExport">Number of messages to export</param>
        Task ExportToFile(string fileFullPath, AuditQueueViewModel parentQueue, int maxMessagesPerFile, int messageCountToExport, IProgress<TransferProgress> progress = null);

        /// <summary>
        /// Save the master file
        /// </summary>
        /// <param name="fileFullPath">File location where the master file will be saved</param>
        /// <param name="fileContent">File information and content of the master file</param>
        Task SaveMasterFile(string fileFullPath, List<ExportFileInfo> fileContent);

        /// <summary>
        /// Load the master file
        /// </summary>
        /// <param name="filePath">Master file full path</param>
        Task<List<ExportFileInfo>> LoadMasterFile(string filePath);

        /// <summary>
        /// Import audit message from database file
        /// </summary>
        /// <param name="filePath">Exported Database file location</param>
        /// <param name="fileName">Exported file name</param>
        Task<List<AuditMessageViewModel>> ImportDataFile(string filePath, string fileName);
        /// <summary>
        /// Check this before ImportDataFile. It covers the extension, missing data files, the hash,
        /// the schema version and whether the file was already imported.
        /// </summary>
        Task<FileValidationResponse> ValidateAuditMessageFile(string filePath, IProgress<TransferProgress> progress = null);
        string GetMessageFileName(string queueName);
        /// <summary>
        /// With recursive set to true, the sub-folder of data files is deleted as well.
        /// </summary>
        void DeleteDirectory(string path, bool recursive);
    }
}
