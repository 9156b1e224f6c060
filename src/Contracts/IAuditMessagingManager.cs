using GalraNo.AuditMessageRecovery.Models;
using GalraNo.Contract.Audit.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalraNo.AuditMessageRecovery.Contracts
{
    /// <summary>
    /// Works directly against MSMQ. Outgoing queues and private queues take separate methods.
    /// </summary>
    public interface IAuditMessagingManager
    {
        bool IsMsmqRunning();

        #region Queue retrieval

        Task<List<AuditQueue>> GetOutgoingQueues();

        Task<List<AuditQueue>> GetPrivateQueues();

        #endregion

        #region Queue messages retrieval

        /// <summary>
        /// messageCount caps how many messages are read. Progress reports a running count, so wrap
        /// it with ForCount to add an offset.
        /// </summary>
        Task<List<AuditMessage>> GetOutgoingQueueAuditMessagesToExport(string queueName, int messageCount, IProgress<int> progress = null);

        
        /// <summary>
        /// The caller passes totalRecords, which avoids enumerating the whole queue again for every
        /// page.
        /// </summary>
        Task<PaginatedMessages> GetOutgoingQueueAuditMessagesPaginated(string queueName, int totalRecords, int pageNumber, int pageSize);

        /// <summary>
        /// Fetches message log by message id
        /// </summary>
        /// <param name="queueName">queue name</param>
        /// <param name="messageId">message id</param>
        /// <param name="lookupId">Optional pre-parsed LookupId. If provided, avoids re-reading message body.</param>
        Task<AuditEventLog> GetOutgoingQueueAuditLogByMessageId(string queueName, string messageId, long? lookupId = null);

        Task<List<AuditMessage>> GetPrivateQueueAuditMessagesToExport(string queueName, int messageCount, IProgress<int> progress = null);

        Task<PaginatedMessages> GetPrivateQueueAuditMessagesPaginated(string queueName, int totalRecords, int pageNumber, int pageSize);

        /// <summary>
        /// Fetches message log by message id
        /// </summary>
        /// <param name="queueName">queue name</param>
        /// <param name="messageId">message id</param>
        /// <param name="lookupId">Optional pre-parsed LookupId. If provided, avoids re-reading message body.</param>
        Task<AuditEventLog> GetPrivateQueueAuditLogByMessageId(string queueName, string messageId, long? lookupId = null);

        #endregion

        #region Import messages

        /// <summary>
        /// importedFileName is passed with the messages so that imports can be traced back to their
        /// source file.
        /// </summary>
        Task ImportMessageToQueue(List<AuditMessage> auditMessages, string destinationQueue, string importedFileName, IProgress<int> progress = null);

        #endregion

        #region Delete messages

        /// <summary>
        /// Deletes only the given message IDs. The bool result lets export report that it succeeded
        /// but the delete failed.
        /// </summary>
        Task<bool> DeleteOutgoingQueueMessage(string queueName, List<string> messageIds, IProgress<int> progress = null);

        Task<bool> DeletePrivateQueueMessage(string queueName, List<string> messageIds, IProgress<int> progress = null);

        #endregion

        #region Move queue

        /// <summary>
        /// Moves all messages from one queue to another.
        /// </summary>
        Task MoveMessages(string sourceQueueName, string destinationQueueName);

        #endregion
    }
}
