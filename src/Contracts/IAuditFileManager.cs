/*
 * Declares the file layer for exports. It covers writing message data files and a master index of
 * ExportFileInfo entries, reading both back, validating a file before import with optional
 * progress, and naming and deleting export files and folders.
 */
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalraNo.AuditMessageRecovery.Contracts
{
    public interface IAuditFileManager
    {
        Task ExportToFile(string fileFullPath, List<AuditMessage> auditMessages);
        
        Task SaveMasterFile(string masterFileFullPath, List<ExportFileInfo> masterFileInfo);

        Task<List<AuditMessage>> ImportDataFile(string filePath);

        Task<List<ExportFileInfo>> GetMasterFileContent(string filePath);

        string GetMessageFileName(string queueName);

        Task<FileValidationResponse> ValidateFile<TModel>(string filePath, IProgress<TransferProgress> progress = null);

        void DeleteDirectory(string path, bool recursive);
    }
}
