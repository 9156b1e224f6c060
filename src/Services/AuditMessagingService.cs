/*
 * Converts between the audit messaging manager's queue and message models and the view models used
 * by the screens. Queues are listed by filtering on name suffixes, and paged message lists are
 * copied field by field into view-model rows. Message details, imports and moves are passed
 * straight through to the manager. Every operation goes through a single manager instance that is
 * taken from the bootstrapper's container when the service is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalraNo.AuditMessageRecovery.BootStrapper;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.Models;
using GalraNo.AuditMessageRecovery.ViewModels;
using GalraNo.Contract.Audit.Common;
using Unity;

namespace GalraNo.AuditMessageRecovery.Services
{
    public class AuditMessagingService : IAuditMessagingService
    {
        private readonly IAuditMessagingManager _auditMessagingManager;

        public AuditMessagingService()
        {
            // The manager is resolved from the static Unity container, so BootStrapper.Container
            // must have an IAuditMessagingManager registered before this service is constructed.
            _auditMessagingManager = BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingManager>();
        }

        public bool IsMsmqRunning()
        {
            return _auditMessagingManager.IsMsmqRunning();
        }

        public async Task<List<AuditQueueViewModel>> GetAuditOutgoingQueues()
        {
            var auditOutgoingQueues = new List<AuditQueueViewModel>();

            // Keeps only outgoing queues whose name ends in ".auditmessaging", ignoring case, so a
            // queue named "Orders.AuditMessaging" is kept and "Orders.audit" is dropped. Only
            // these outgoing view models get State and ContainerType set.
            foreach (AuditQueue queue in (await _auditMessagingManager.GetOutgoingQueues()).Where(x => x.Name.EndsWith(".auditmessaging", StringComparison.OrdinalIgnoreCase)))
            {
                auditOutgoingQueues.Add(new AuditQueueViewModel(queue.Name)
                {
                    Label = queue.Label,
                    State = queue.State,
                    MessageCount = queue.MessageCount,
                    MachineName = queue.MachineName,
                    ContainerType = QueueContainerType.OutgoingQueue
                });
            }

            return auditOutgoingQueues;
        }

        public async Task<List<AuditQueueViewModel>> GetAuditPrivateQueues()
        {
            var auditPrivateQueues = new List<AuditQueueViewModel>();

            // Private queues also match the ".auditmessaging.failedqueue" suffix, so a queue and
            // its failed queue are both listed.
            foreach (AuditQueue queue in (await _auditMessagingManager.GetPrivateQueues())?.Where(x => x.Name.EndsWith(".auditmessaging", StringComparison.OrdinalIgnoreCase)
                || x.Name.EndsWith(".auditmessaging.failedqueue", StringComparison.OrdinalIgnoreCase)))
            {
                // State and ContainerType are not set here, and CreateTime, LastModifyTime and
                // Priority are copied only for private queues.
                auditPrivateQueues.Add(new AuditQueueViewModel(queue.Name)
                {
                    Label = queue.Label,
                    MessageCount = queue.MessageCount,
                    MachineName = queue.MachineName,
                    CreateTime = queue.CreateTime,
                    LastModifyTime = queue.LastModifyTime,
                    Priority = queue.Priority
                });
            }

            return auditPrivateQueues;
        }

        public async Task<PaginatedMessageViewModels> GetOutgoingQueueAuditMessagesPaginated(AuditQueueViewModel parentQueue, int pageNumber, int pageSize)
        {
            var auditMessages = new PaginatedMessageViewModels();

            // The MessageCount stored on the view model when the queue was listed is passed to the
            // manager, not a freshly read count.
            PaginatedMessages paginatedMsgs = await _auditMessagingManager.GetOutgoingQueueAuditMessagesPaginated(parentQueue.QueueName, parentQueue.MessageCount, pageNumber, pageSize);
            auditMessages.CurrentPage = paginatedMsgs.CurrentPage;
            auditMessages.TotalPages = paginatedMsgs.TotalPages;
            auditMessages.PageSize = paginatedMsgs.PageSize;
            auditMessages.TotalMessageCount = paginatedMsgs.TotalMessageCount;

            // Rows copy the id, label, size, body type and lookup id only. MessageContent and
            // Formatter are not carried, so a message body has to be fetched through the detail
            // methods.
            foreach (AuditMessage msg in paginatedMsgs.Messages)
            {
                auditMessages.Messages.Add(new AuditMessageViewModel
                {
                    MessageId = msg.Id,
                    Label = msg.Label,
                    Size = msg.Size,
                    BodyType = msg.BodyType,
                    LookupId = msg.LookupId,
                    ParentQueue = parentQueue
                });
            }

            return auditMessages;
        }

        public async Task<PaginatedMessageViewModels> GetPrivateQueueAuditMessagesPaginated(AuditQueueViewModel parentQueue, int pageNumber, int pageSize)
        {
            var auditMessages = new PaginatedMessageViewModels();

            // Same mapping as the outgoing version, but this calls the manager's private-queue
            // paging method.
            PaginatedMessages paginatedMsgs = await _auditMessagingManager.GetPrivateQueueAuditMessagesPaginated(parentQueue.QueueName, parentQueue.MessageCount, pageNumber, pageSize);
            auditMessages.CurrentPage = paginatedMsgs.CurrentPage;
            auditMessages.TotalPages = paginatedMsgs.TotalPages;
            auditMessages.PageSize = paginatedMsgs.PageSize;
            auditMessages.TotalMessageCount = paginatedMsgs.TotalMessageCount;

            foreach (AuditMessage msg in paginatedMsgs.Messages)
            {
                auditMessages.Messages.Add(new AuditMessageViewModel
                {
                    MessageId = msg.Id,
                    Label = msg.Label,
                    Size = msg.Size,
                    BodyType = msg.BodyType,
                    LookupId = msg.LookupId,
                    ParentQueue = parentQueue
                });
            }

            return auditMessages;
        }

        public async Task<AuditEventLog> GetOutgoingQueueAuditMessageDetail(string queueName, string messageId, long? lookupId = null)
        {
            // lookupId is optional and is forwarded unchanged, including when it is null.
            return await _auditMessagingManager.GetOutgoingQueueAuditLogByMessageId(queueName, messageId, lookupId);
        }

        public async Task<AuditEventLog> GetPrivateQueueAuditMessageDetail(string queueName, string messageId, long? lookupId = null)
        {
            return await _auditMessagingManager.GetPrivateQueueAuditLogByMessageId(queueName, messageId, lookupId);
        }

        /// <summary>
        /// The progress reporter is optional and is handed to the manager as is. This method
        /// reports no progress of its own.
        /// </summary>
        public async Task ImportMessagesToQueue(List<AuditMessageViewModel> auditMessages, string destinationQueue, string importedFileName, IProgress<int> progress = null)
        {
            var msgs = new List<AuditMessage>();

            // Only the Id, label, body, body type and formatter are copied. Size and LookupId are
            // left unset on imported messages.
            foreach (AuditMessageViewModel message in auditMessages)
            {
                msgs.Add(new AuditMessage
                {
                    Id = message.MessageId,
                    Label = message.Label,
                    MessageContent = message.MessageBody,
                    BodyType = message.BodyType,
                    Formatter = message.Formatter
                });
            }


            // The whole list is converted before one manager call is made, so the messages are
            // imported in a single request.
            await _auditMessagingManager.ImportMessageToQueue(msgs, destinationQueue, importedFileName, progress);
        }

        public async Task MoveMessages(string sourceQueue, string destinationQueue)
        {
            // Forwards directly to the manager. Nothing is read or checked here before the move.
            await _auditMessagingManager.MoveMessages(sourceQueue, destinationQueue);
        }
    }
}
