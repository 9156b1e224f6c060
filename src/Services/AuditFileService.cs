using GalraNo.AuditMessageRecovery.BootStrapper;
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.Models;
using GalraNo.AuditMessageRecovery.ViewModels;
using GalraNo.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity;

namespace GalraNo.AuditMessageRecovery.Services
{
    /// <summary>
    /// Service responsible for exporting audit messages from an audit queue to a file
    /// </summary>
    public class AuditFileService : IAuditFileService
    {
        private readonly IAuditFileManager _auditFileManager;
        private readonly IAuditMessagingManager _auditMessagingManager;

        public AuditFileService()
        {
            // Dependencies come from the static container, so it must be configured before this
            // service is created.
            _auditFileManager = BootStrapper.BootStrapper.Container.Resolve<IAuditFileManager>();
            _auditMessagingManager = BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingManager>();
        }

        /// <summary>
        /// Exports audit messages from an audit queue and splits them into multiple files if needed
        /// </summary>
        /// <param name="fileFullPath">The complete file path where the message should be exported</param>
        /// <param name="parentQueue">Parent message queue instance</param>
        /// <param name="maxMessagesPerFile">Maximum number of messages per file</param>
        /// <param name="messageCountToExport">Number of messages to export</param>
        public async Task ExportToFile(string fileFullPath, AuditQueueViewModel parentQueue, int maxMessagesPerFile, int messageCountToExport, IProgress<TransferProgress> progress = null)
        {
            // Holds every chunk written so far, so each save writes the complete index.
            List<ExportFileInfo> masterFileInfo = new List<ExportFileInfo>();
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileFullPath);
            // Chunk files go in a folder named after the index file without its extension, next to
            // it. For example, "C:\x\audit.idx" puts chunks in "C:\x\audit\".
            var chunkFilePath = Path.Combine(Path.GetDirectoryName(fileFullPath), fileNameWithoutExtension);

            // Calculate total number of messages to export
            int totalToExport = Math.Min(messageCountToExport, parentQueue.MessageCount);

            Logger.Info($"[ExportService] Starting export: Queue=[{parentQueue.QueueName}], " +
                       $"Total available=[{parentQueue.MessageCount}], To export=[{totalToExport}], " +
                       $"Max per file=[{maxMessagesPerFile}]");

            int fileIndex = 0;
            int exportedCount = 0;
            // For example, 2,500 messages at 1,000 per file gives 3 chunks. maxMessagesPerFile is
            // expected to be greater than zero.
            int totalChunks = (int)Math.Ceiling((double)totalToExport / maxMessagesPerFile);

            // Split messages into smaller chunks based on max messages per file
            for (int offset = 0; offset < totalToExport; offset += maxMessagesPerFile)
            {
                int fileNumber = fileIndex + 1;
                // The last chunk takes the remainder: 2,500 messages at 1,000 per file gives
                // chunks of 1,000, 1,000 and 500.
                int chunkSize = Math.Min(maxMessagesPerFile, totalToExport - offset);

                // Create a chunk-specific progress reporter that maintains overall progress counter
                var chunkProgress = progress.ForCount(readCount =>
                    new TransferProgress(
                        exportedCount,
                        totalToExport,
                        $"Reading messages from the queue for file {fileNumber} of {totalChunks} ({readCount:N0} of {chunkSize:N0})...",
                        null));

                // Shows the reading status before the first message arrives.
                chunkProgress?.Report(0);

                // Retrieve messages from queue
                List<AuditMessage> chunkMessages;

                // The container type selects outgoing versus private queue calls. The delete below
                // uses the same test, so messages are removed from the queue they were read from.
                if (parentQueue.ContainerType == QueueContainerType.OutgoingQueue)
                {
                    chunkMessages = await _auditMessagingManager.GetOutgoingQueueAuditMessagesToExport(parentQueue.QueueName, chunkSize, chunkProgress);
                }
                else
                {
                    chunkMessages = await _auditMessagingManager.GetPrivateQueueAuditMessagesToExport(parentQueue.QueueName, chunkSize, chunkProgress);
                }

                // chunkMessages.Count can be lower than chunkSize if the queue returns fewer
                // messages, so the logged range uses the actual count.
                Logger.Trace($"[ExportService] Processing chunk {fileNumber}: messages {offset + 1}-{offset + chunkMessages.Count}");

                progress?.Report(new TransferProgress(
                    exportedCount,
                    totalToExport,
                    $"Saving file {fileNumber} of {totalChunks}...",
                    null));

                // The pre-increment makes chunk files 1-based, so the first is "name_1.data",
                // matching fileNumber. After the loop, fileIndex holds the number of chunks
                // written.
                var chunkFileName = $"{fileNameWithoutExtension}_{++fileIndex}.data";

                // Export chunk to a file
                await _auditFileManager.ExportToFile(Path.Combine(chunkFilePath, chunkFileName), chunkMessages);

                // Add backup information to metadata file to be used for Revert and Import functionality
                masterFileInfo.Add(new ExportFileInfo
                {
                    FileName = chunkFileName,
                    MessageCount = chunkMessages.Count,
                    StartIndex = offset,
                    EndIndex = offset + chunkMessages.Count - 1,
                    HasImported = false
                });

                // The index is rewritten after every chunk, after its data file is written and
                // before its messages are deleted. Messages therefore leave the queue only once
                // they are on disk and listed in the index, and a failure in a later chunk leaves
                // every earlier chunk recorded.
                await _auditFileManager.SaveMasterFile(fileFullPath, masterFileInfo);

                List<string> exportedMessageIds = new List<string>();

                foreach (var message in chunkMessages)
                {
                    exportedMessageIds.Add(message.Id);
                }

                // Copies the count for the closure below. exportedCount changes at the end of this
                // iteration, and the lambda would otherwise read that later value.
                int removedBefore = exportedCount;
                var removalProgress = progress.ForCount(removedCount =>
                    new TransferProgress(
                        removedBefore + removedCount,
                        totalToExport,
                        $"Removing exported messages from the queue (file {fileNumber} of {totalChunks})...",
                        null));

                // Remove exported messages from the source queue in a single collective call
                if (parentQueue.ContainerType == QueueContainerType.OutgoingQueue)
                {
                    await _auditMessagingManager.DeleteOutgoingQueueMessage(parentQueue.QueueName, exportedMessageIds, removalProgress);
                }
                else
                {
                    await _auditMessagingManager.DeletePrivateQueueMessage(parentQueue.QueueName, exportedMessageIds, removalProgress);
                }

                // Advanced only after deletion, so the overall progress counts messages that were
                // both saved and removed.
                exportedCount += chunkMessages.Count;

                Logger.Trace($"[ExportService] Chunk {fileIndex} exported and messages deleted: {chunkFileName}");
            }

            Logger.Info($"[ExportService] Export completed successfully: {fileIndex} chunk(s) exported with total {totalToExport} message(s)");
        }

        public async Task SaveMasterFile(string masterFileFullPath, List<ExportFileInfo> masterFileInfo)
        {
            await _auditFileManager.SaveMasterFile(masterFileFullPath, masterFileInfo);
        }

        /// <summary>
        /// Loads file export information from a master file
        /// </summary>
        /// <param name="filePath">The file path to load from</param>
        /// <returns>List of ExportFileInfo objects containing metadata about the exported files</returns>
        public async Task<List<ExportFileInfo>> LoadMasterFile(string filePath)
        {
            return await _auditFileManager.GetMasterFileContent(filePath);
        }

        /// <summary>
        /// Imports audit message ViewModels from an exported data file
        /// </summary>
        /// <param name="filePath">The file path to load from</param>
        /// <param name="fileName">The file name to load from</param>
        /// <returns>List of audit message ViewModels</returns>
        public async Task<List<AuditMessageViewModel>> ImportDataFile(string filePath, string fileName)
        {
            var messages = new List<AuditMessageViewModel>();
            // Rebuilds the same chunk folder path that ExportToFile uses, from the index file path
            // plus the chunk file name.
            var auditMessageFullPath = Path.Combine(Path.GetDirectoryName(filePath),Path.GetFileNameWithoutExtension(filePath),fileName);
            var auditMessages = await _auditFileManager.ImportDataFile(auditMessageFullPath);

            foreach (var auditMessage in auditMessages)
            {
                messages.Add(new AuditMessageViewModel
                {
                    MessageId = auditMessage.Id,
                    Label = auditMessage.Label,
                    MessageBody = auditMessage.MessageContent,
                    BodyType = auditMessage.BodyType,
                    Formatter = auditMessage.Formatter
                });
            }

            return messages;
        }

        /// <summary>
        /// Validates an exported audit message file.
        /// </summary>
        public async Task<FileValidationResponse> ValidateAuditMessageFile(string filePath, IProgress<TransferProgress> progress = null)
        {
            return await _auditFileManager.ValidateFile<AuditMessage>(filePath, progress);
        }


        public string GetMessageFileName(string queueName)
        {
            return _auditFileManager.GetMessageFileName(queueName);
        }

        /// <summary>
        /// Delete a directory and all its contents
        /// </summary>
        /// <param name="path">Directory path to delete</param>
        /// <param name="recursive">Whether to delete recursively</param>
        public void DeleteDirectory(string path, bool recursive)
        {
            _auditFileManager.DeleteDirectory(path, recursive);
        }
    }
}
