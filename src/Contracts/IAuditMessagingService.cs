using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Models;
using GalraNo.AuditMessageRecovery.ViewModels;
using GalraNo.Contract.Audit.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalraNo.AuditMessageRecovery.Contracts
{
    /// <summary>
    /// Interface for Audit messaging service
    /// </summary>
    public interface IAuditMessagingService
    {
        /// <summary>
        /// Callers should check this before any queue call, because the queue operations depend on
        /// MSMQ running.
        /// </summary>
        bool IsMsmqRunning();

        #region Queue retrieval

        /// <summary>
        /// Get all the outgoing audit queues
        /// </summary>
        /// <returns></returns>
        Task<List<AuditQueueViewModel>> GetAuditOutgoingQueues();

        /// <summary>
        /// Get all the private audit queues
        /// </summary>
        /// <returns></returns>
        Task<List<AuditQueueViewModel>> GetAuditPrivateQueues();
        
        #endregion Queue retrieval

        #region Queue messages retrieval

        /// <summary>
        /// The parent queue view model supplies the total count used for paging.
        /// </summary>
        Task<PaginatedMessageViewModels> GetOutgoingQueueAuditMessagesPaginated(AuditQueueViewModel parentQueue, int pageNumber, int pageSize);

        Task<PaginatedMessageViewModels> GetPrivateQueueAuditMessagesPaginated(AuditQueueViewModel parentQueue, int pageNumber, int pageSize);

        /// <summary>
        /// Get outgoing queue message detail
        /// </summary>
        /// <param name="queueName">queue name</param>
        /// <param name="messageId">message id</param>
        /// <returns>Audit log data</returns>
        Task<AuditEventLog> GetOutgoingQueueAuditMessageDetail(string queueName, string messageId, long? lookupId = null);

        /// <summary>
        /// Get private queue message detail
        /// </summary>
        /// <param name="queueName">queue name</param>
        /// <param name="messageId">message id</param>
        /// <returns>Audit log data</returns>
        Task<AuditEventLog> GetPrivateQueueAuditMessageDetail(string queueName, string messageId, long? lookupId = null);


        #endregion Queue messages retrieval

        #region Import messages to MSMQ

        /// <summary>
        /// importedFileName is used for tracing imports, and the messages are mapped from view
        /// models before they are queued.
        /// </summary>
        Task ImportMessagesToQueue(List<AuditMessageViewModel> auditMessages, string destinationQueue, string importedFileName, IProgress<int> progress = null);

        #endregion Import messages to MSMQ

        #region Move messages

        /// <summary>
        /// Queues are named by string here, while paging takes a view model.
        /// </summary>
        Task MoveMessages(string sourceQueue, string destinationQueue);

        #endregion Move messages
    }
}
