using Microsoft.Win32;
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.Models;
using GalraNo.Audit.Transport;
using GalraNo.Contract.Audit.Common;
using GalraNo.Contract.Audit.Messaging;
using GalraNo.Core.Cryptography;
using GalraNo.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Message = System.Messaging.Message;

namespace GalraNo.AuditMessageRecovery.Manager
{
    public class AuditMessagingManager : IAuditMessagingManager
    {
        /// <summary>
        /// Maximum queue positions remembered per queue so navigation always resolves to a lookup identifier nearby.
        /// </summary>
        private const int MaxQueuePositions = 2000;

        /// <summary>
        /// Sampling interval (in walked steps) at which a message lookup identifier is remembered per queue page cursor.
        /// </summary>
        private const int PositionInterval = 10000;

        /// <summary>
        /// Remembered queue navigation anchors, keyed by queue path, used to read messages from the nearest known lookup identifier.
        /// </summary>
        private static readonly object QueuePositionsLock = new object();
        /// <summary>
        /// The dictionary is static and shared by every instance and thread, so every access goes
        /// through QueuePositionsLock. Keys are queue paths compared without case.
        /// </summary>
        private static readonly Dictionary<string, QueuePositions> QueuePositionsByQueue = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Queues where lookup identifier access is unavailable. These fall back to a single forward cursor for the whole session.
        /// </summary>
        private static readonly HashSet<string> LookupIdUnsupportedQueues = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Queue navigation anchors, where each anchor maps a queue index to the lookup identifier of the message at that index.
        /// </summary>
        private class QueuePositions
        {
            /// <summary>
            /// The record count in effect when these anchors were stored. Anchors are ignored or
            /// replaced when a request arrives with another count.
            /// </summary>
            public int TotalRecords { get; set; }
            /// <summary>
            /// Maps a queue index to the lookup identifier of the message that was at that index.
            /// </summary>
            public SortedList<int, long> LookupIds { get; } = new();
        }

        /// <summary>
        /// Checks message queuing local server service is running . Returns true if the service
        /// is running , otherwise false
        /// </summary>
        public bool IsMsmqRunning()
        {
            // The service is matched by the exact name MSMQ. A missing service counts as not
            // running.
            ServiceController service = ServiceController.GetServices().ToList().Find(o => o.ServiceName == "MSMQ");
            if (service != null)
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the list of private message queues on the local server as an asynchronous operation.
        /// </summary>
        public Task<List<AuditQueue>> GetPrivateQueues()
        {
            return Task.Factory.StartNew(() => 
            {
                MessageQueue[] queues = MessageQueue.GetPrivateQueuesByMachine(SystemInformation.ComputerName);
                List<AuditQueue> privateQueues = [];

                foreach (MessageQueue queue in queues)
                {
                    privateQueues.Add(new()
                    {
                        Name = queue.QueueName,
                        Label = queue.Label,
                        MessageCount = queue.MessageCount(),
                        MachineName = queue.MachineName.ToUpper(),
                        CreateTime = queue.CreateTime.ToString(),
                        LastModifyTime = queue.LastModifyTime.ToString(),
                        Priority = queue.DefaultPropertiesToSend.Priority.ToString()
                    });
                }

                return privateQueues;
            });
        }

        /// <summary>
        /// Gets the list of outgoing message queues throughout the network as an asynchronous operation.
        /// </summary>
        public Task<List<AuditQueue>> GetOutgoingQueues()
        {
            return Task.Factory.StartNew(() => 
            {
                // Type.Missing leaves the path name unset, so each queue is initialized by its
                // format name from ActiveQueues.
                object pathName = Type.Missing;
                object hostName = SystemInformation.ComputerName;
                List<AuditQueue> outgoingQueues = [];
                MSMQ.MSMQApplication queueInfo = new();

                foreach (object queue in (object[])queueInfo.ActiveQueues)
                {
                    MSMQ.MSMQManagement queueManager = new();
                    object queueName = queue;

                    queueManager.Init(ref hostName, ref pathName, ref queueName);

                    // Queues that MSMQ reports as not local are the outgoing queues, and only
                    // those are listed.
                    if (!queueManager.IsLocal)
                    {
                        outgoingQueues.Add(new()
                        {
                            Name = (string)queueName,
                            MessageCount = queueManager.MessageCount,
                            State = queueManager.QueueState(),
                            MachineName = queueManager.Machine
                        });
                    }
                }

                return outgoingQueues;
            });
        }

        /// <summary>
        /// Gets all audit messages that are export eligible from an outgoing queue as an asynchronous operation.
        /// </summary>
        public Task<List<AuditMessage>> GetOutgoingQueueAuditMessagesToExport(string queueName, int messageCount, IProgress<int> progress = null)
        {
            return Task.Factory.StartNew(() => 
            {
                MessageQueue queue = null;
                List<AuditMessage> outgoingQueueMessageList = [];

                try
                {
                    queue = new MessageQueue($"FormatName:{queueName}", QueueAccessMode.PeekAndAdmin);
                    // The Extension property must be read so GetFormatter can see the formatter
                    // header. Without it every message would be treated as binary.
                    queue.MessageReadPropertyFilter.Extension = true;

                    using MessageEnumerator messageEnumerator = queue.GetMessageEnumerator2();
                    // A zero timeout stops at the current end of the queue instead of waiting for
                    // new messages. The loop also stops once messageCount messages are collected.
                    while (outgoingQueueMessageList.Count < messageCount && messageEnumerator.MoveNext(TimeSpan.Zero))
                    {
                        Message message = messageEnumerator.Current;
                        message.Formatter = GetFormatter(message.Extension);

                        // The raw body bytes are exported as they are, without the formatter, so a
                        // later import can send the same bytes back.
                        byte[] messageContent = new byte[message.BodyStream.Length];
                        message.BodyStream.Read(messageContent, 0, messageContent.Length);

                        outgoingQueueMessageList.Add(new()
                        {
                            Id = message.Id,
                            Label = message.Label,
                            Size = message.BodyStream.Length,
                            MessageContent = messageContent.ConvertToString(),
                            BodyType = message.BodyType,
                            Formatter = message.Formatter.GetType().Name
                        });

                        progress?.Report(outgoingQueueMessageList.Count);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }

                return outgoingQueueMessageList;
            });
        }

        /// <summary>
        /// Gets audit messages from an outgoing queue in pages as an asynchronous operation.
        ///
        /// Messages are not read by walking the queue from its start because that walk cost
        /// grows with the page number. Instead, when lookup identifiers are available, each
        /// message is addressed directly by its identifier and previously visited positions
        /// are remembered as anchors. Jumping to a distant page starts from the nearest
        /// remembered anchor, so only the distance between the anchor and the requested
        /// page is walked.
        ///
        /// Queues where lookup identifier access is unavailable fall back to walking forward
        /// from the start with a forward-only cursor. Backward walking is never used there because
        /// it is far slower and less predictable than walking forward.
        /// </summary>
        public Task<PaginatedMessages> GetOutgoingQueueAuditMessagesPaginated(string queueName, int totalRecords, int pageNumber, int pageSize)
        {
            return Task.Factory.StartNew(() =>
            {
                MessageQueue queue = null;

                try
                {
                    // ReceiveAndAdmin is requested even though paging only peeks and never
                    // receives here.
                    queue = new MessageQueue($"FormatName:{queueName}", QueueAccessMode.ReceiveAndAdmin);
                    return ReadMessagePage(queue, totalRecords, pageNumber, pageSize);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }
            });
        }

        /// <summary>
        /// Gets the audit log of a message in an outgoing queue as an asynchronous operation.
        /// </summary>
        public Task<AuditEventLog> GetOutgoingQueueAuditLogByMessageId(string queueName, string messageId, long? lookupId = default)
        {
            return Task.Factory.StartNew(() =>
            {
                MessageQueue queue = null;

                try
                {
                    queue = new MessageQueue($"FormatName:{queueName}", QueueAccessMode.PeekAndAdmin);
                    queue.MessageReadPropertyFilter.Extension = true;

                    Message message = PeekMessageForDetail(queue, messageId, lookupId);
                    if (message == null)
                    {
                        return null;
                    }

                    message.Formatter = GetFormatter(message.Extension);
                    object body = message.Body;
                    // Only audit messages of this type carry an audit log. Any other body gives
                    // null rather than an error.
                    if (body.GetType() != typeof(GalraNoAuditMessage))
                    {
                        return null;
                    }

                    // The audit payload is AES-encrypted inside the message. It is decrypted
                    // first, then deserialized as JSON or binary to match the formatter chosen
                    // from the extension header.
                    byte[] auditEventBytes = NGEncrypt.DecryptAES(((GalraNoAuditMessage)body).Message, NGEncrypt.sNG_PASSWORD_KEY);
                    body = TransportHelper.ByteArrayToObject(auditEventBytes, message.Formatter is MsmqJsonMessageFormatter);

                    return (AuditEventLog)body;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }
            });
        }

        /// <summary>
        /// Gets all audit messages that are export eligible from a private queue as an asynchronous operation.
        /// </summary>
        public Task<List<AuditMessage>> GetPrivateQueueAuditMessagesToExport(string queueName, int messageCount, IProgress<int> progress = null)
        {
            return Task.Factory.StartNew(() => 
            {
                MessageQueue queue = null;
                List<AuditMessage> privateQueueMessageList = [];

                try
                {
                    queue = new MessageQueue($"FormatName:DIRECT=OS:.\\{queueName}", QueueAccessMode.PeekAndAdmin);
                    queue.MessageReadPropertyFilter.Extension = true;

                    using MessageEnumerator messageEnumerator = queue.GetMessageEnumerator2();
                    while (privateQueueMessageList.Count < messageCount && messageEnumerator.MoveNext(TimeSpan.Zero))
                    {
                        Message message = messageEnumerator.Current;
                        message.Formatter = GetFormatter(message.Extension);

                        byte[] messageContent = new byte[message.BodyStream.Length];
                        message.BodyStream.Read(messageContent, 0, messageContent.Length);

                        privateQueueMessageList.Add(new()
                        {
                            Id = message.Id,
                            Label = message.Label,
                            Size = message.BodyStream.Length,
                            MessageContent = messageContent.ConvertToString(),
                            BodyType = message.BodyType,
                            Formatter = message.Formatter.GetType().Name
                        });

                        progress?.Report(privateQueueMessageList.Count);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }

                return privateQueueMessageList;
            });
        }

        /// <summary>
        /// Gets audit messages from a private queue in pages as an asynchronous operation.
        /// Messages are selected the same way as <see cref="GetOutgoingQueueAuditMessagesPaginated"/>.
        /// </summary>
        public Task<PaginatedMessages> GetPrivateQueueAuditMessagesPaginated(string queueName, int totalRecords, int pageNumber, int pageSize)
        {
            return Task.Factory.StartNew(() =>
            {
                MessageQueue queue = null;

                try
                {
                    queue = new MessageQueue($"FormatName:DIRECT=OS:.\\{queueName}", QueueAccessMode.ReceiveAndAdmin);
                    return ReadMessagePage(queue, totalRecords, pageNumber, pageSize);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }
            });
        }

        /// <summary>
        /// Reads a page of messages from a queue.
        /// </summary>
        /// <remarks>
        /// Messages with lookup identifiers are addressed directly by their identifier. Anchors from previously
        /// visited pages let any page, including the last, be reached in bounded time while visiting close-by
        /// pages costs almost nothing.
        /// </remarks>
        private PaginatedMessages ReadMessagePage(MessageQueue queue, int totalRecords, int pageNumber, int pageSize)
        {
            if (pageSize < 1)
            {
                pageSize = 1;
            }

            // Always at least one page, even for 0 records. For example, 101 records in pages of
            // 50 gives 3 pages.
            int totalPages = Math.Max(1, (int)Math.Ceiling(totalRecords / (double)pageSize));
            // Out-of-range page numbers are clamped into 1..totalPages, so the target index never
            // passes the counted records.
            pageNumber = Math.Max(1, Math.Min(pageNumber, totalPages));
            string queueKey = queue.Path;

            bool lookupIdSupported;

            lock (QueuePositionsLock)
            {
                lookupIdSupported = !LookupIdUnsupportedQueues.Contains(queueKey);
            }

            if (lookupIdSupported)
            {
                try
                {
                    return ReadMessagePageByLookupId(queue, queueKey, totalRecords, pageNumber, pageSize);
                }
                catch (Exception ex) when (ex is MessageQueueException || ex is PlatformNotSupportedException || ex is InvalidOperationException)
                {
                    Logger.Warning($"Lookup ID access is not available for queue [{queueKey}], reading pages with a forward cursor instead: {ex.Message}");

                    lock (QueuePositionsLock)
                    {
                        LookupIdUnsupportedQueues.Add(queueKey);
                        // Anchors of a queue that no longer uses lookup identifiers are dropped so
                        // they cannot be used later.
                        QueuePositionsByQueue.Remove(queueKey);
                    }
                }
            }

            return ReadMessagePageByEnumerator(queue, totalRecords, pageNumber, pageSize);
        }

        /// <summary>
        /// Reads a page directly by lookup identifier, starting from the nearest remembered anchor.
        /// </summary>
        private PaginatedMessages ReadMessagePageByLookupId(MessageQueue queue, string queueKey, int totalRecords, int pageNumber, int pageSize)
        {
            PaginatedMessages paginatedResult = new()
            {
                PageSize = pageSize,
                CurrentPage = pageNumber
            };

            // The zero-based queue index of the first message on the page. For example, page 3
            // with size 50 gives 100.
            int targetIndex = pageSize * (pageNumber - 1);

            // A copy of the caller's filter with LookupId added is taken before the minimal
            // walking filter replaces it. The finally block puts this copy back, so the queue
            // never keeps the minimal filter after this method, even on an exception.
            MessagePropertyFilter lookupIdPropertyFilter = (MessagePropertyFilter)queue.MessageReadPropertyFilter.Clone();
            lookupIdPropertyFilter.LookupId = true;

            try
            {
                // While walking, only the lookup identifier is read for each message, so a long
                // walk does not fetch bodies or other properties.
                MessagePropertyFilter anchorPropertyFilter = new();
                anchorPropertyFilter.ClearAll();
                anchorPropertyFilter.LookupId = true;
                queue.MessageReadPropertyFilter = anchorPropertyFilter;

                //The first and last positions are always directly addressable with their lookup actions.
                Message currentMessage = null;
                int currentIndex = 0;

                // Each pass either lands on a remembered anchor, drops a stale anchor and retries,
                // or falls to an endpoint. Dropping an anchor shrinks the candidates, so the loop
                // ends at an endpoint at the latest.
                while (currentMessage == null)
                {
                    (int index, long? lookupId) anchor = GetNearestAnchor(queueKey, totalRecords, targetIndex);

                    if (anchor.lookupId.HasValue)
                    {
                        currentMessage = PeekByLookupId(queue, MessageLookupAction.Current, anchor.lookupId.Value);
                        currentIndex = anchor.index;

                        if (currentMessage != null)
                        {
                            break;
                        }

                        //The remembered message no longer exists (purged), so fall back to an endpoint.
                        RemovePosition(queueKey, anchor.index);
                        continue;
                    }

                    //No remembered position for this queue yet, start from an endpoint.
                    currentMessage = PeekByLookupId(queue, anchor.index == 0 ? MessageLookupAction.First : MessageLookupAction.Last, 0);
                    currentIndex = anchor.index;

                    if (currentMessage == null)
                    {
                        if (totalRecords > 0)
                        {
                            // This throws InvalidOperationException on purpose: ReadMessagePage
                            // catches it, marks the queue as lacking lookup identifier access for
                            // the rest of the session and reads the page with the forward cursor
                            // instead.
                            throw new InvalidOperationException("No first/last message returned by lookup ID for a queue that holds messages.");
                        }

                        // An empty queue with a count of 0 gives an empty page with total 0, and
                        // CompletePage forces page 1.
                        return CompletePage(paginatedResult, 0, totalRecords, pageSize);
                    }
                }

                //Walk with bare peeks until the message at the target index is reached.
                int stepsSinceAnchor = 0;

                while (currentIndex != targetIndex)
                {
                    bool movingForward = currentIndex < targetIndex;

                    Message stepMessage = PeekByLookupId(
                        queue,
                        movingForward ? MessageLookupAction.Next : MessageLookupAction.Previous,
                        currentMessage.LookupId);

                    if (stepMessage == null)
                    {
                        if (movingForward)
                        {
                            //The queue has fewer records than originally counted, this is the last message.
                            return CompletePage(paginatedResult, currentIndex + 1, totalRecords, pageSize);
                        }

                        //Moving backwards should always find the previous record, forget the anchors and reset the index.
                        ClearPositions(queueKey);
                        currentIndex = 0;
                    }
                    else
                    {
                        currentMessage = stepMessage;
                        currentIndex += movingForward ? 1 : -1;

                        // Every PositionInterval steps of a long walk, an extra anchor is stored.
                        // A later jump into that stretch then walks at most about PositionInterval
                        // messages, not the whole distance again.
                        if (++stepsSinceAnchor >= PositionInterval)
                        {
                            RememberPosition(queueKey, totalRecords, currentIndex, currentMessage.LookupId);
                            stepsSinceAnchor = 0;
                        }
                    }
                }

                //Remember the requested page as an anchor so revisiting close pages never walks.
                RememberPosition(queueKey, totalRecords, targetIndex, currentMessage.LookupId);

                // The full filter is restored before the page is read, because the page entries
                // need Id, Label, body length and BodyType, which the walking filter left out.
                queue.MessageReadPropertyFilter = lookupIdPropertyFilter;

                //The selected message is also the first message of the requested page, always read in lookup identifier order.
                Message pageMessage = PeekByLookupId(queue, MessageLookupAction.Current, currentMessage.LookupId);
                long lastLookupId = currentMessage.LookupId;

                while (pageMessage != null && paginatedResult.Messages.Count < pageSize)
                {
                    paginatedResult.Messages.Add(new AuditMessage
                    {
                        Id = pageMessage.Id,
                        Label = pageMessage.Label,
                        Size = pageMessage.BodyStream.Length,
                        BodyType = pageMessage.BodyType,
                        LookupId = pageMessage.LookupId
                    });

                    lastLookupId = pageMessage.LookupId;

                    // No Next peek is made once the page is full, so a page of N messages costs
                    // exactly N peeks.
                    if (paginatedResult.Messages.Count < pageSize)
                    {
                        pageMessage = PeekByLookupId(queue, MessageLookupAction.Next, pageMessage.LookupId);
                    }
                }

                if (paginatedResult.Messages.Count > 0)
                {
                    // The last message of the page is also stored as an anchor. The next page
                    // starts one Next step away instead of walking from the page start. For
                    // example, page 2 of size 50 stores indexes 50 and 99, and page 3 begins at
                    // 100.
                    RememberPosition(queueKey, totalRecords, targetIndex + paginatedResult.Messages.Count - 1, lastLookupId);
                }

                return CompletePage(paginatedResult, targetIndex, totalRecords, pageSize);
            }
            finally
            {
                queue.MessageReadPropertyFilter = lookupIdPropertyFilter;
            }
        }

        /// <summary>
        /// Reads a page with a plain forward-only cursor. Used when lookup identifier access is unavailable.
        /// </summary>
        /// <remarks>
        /// No backward walking is used here: for a target in the back half of the queue the queue is read to the end
        /// and the page kept, which is always faster than walking backwards to the target.
        /// </remarks>
        private PaginatedMessages ReadMessagePageByEnumerator(MessageQueue queue, int totalRecords, int pageNumber, int pageSize)
        {
            PaginatedMessages paginatedResult = new()
            {
                PageSize = pageSize,
                CurrentPage = pageNumber
            };

            int targetIndex = pageSize * (pageNumber - 1);
            int messageIndex = 0;
            bool hasMessage = true;

            using MessageEnumerator messageEnumerator = queue.GetMessageEnumerator2();
            MessagePropertyFilter originalPropertyFilter = (MessagePropertyFilter)queue.MessageReadPropertyFilter.Clone();

            MessagePropertyFilter minimalPropertyFilter = new();
            minimalPropertyFilter.ClearAll();
            queue.MessageReadPropertyFilter = minimalPropertyFilter;

            // The skip runs with an empty property filter, so only cursor moves are paid for.
            // hasMessage records whether the queue ran out before the target, so the page loop
            // below does not run.
            while (messageIndex < targetIndex && (hasMessage = messageEnumerator.MoveNext(TimeSpan.Zero)))
            {
                messageIndex++;
            }

            // The original filter is restored before the page is read, so Id, Label, body and
            // BodyType are present on the page messages.
            queue.MessageReadPropertyFilter = originalPropertyFilter;

            // After skipping targetIndex messages, the cursor sits on message targetIndex - 1, so
            // this MoveNext lands on the first message of the page.
            while (hasMessage && paginatedResult.Messages.Count < pageSize && messageEnumerator.MoveNext(TimeSpan.Zero))
            {
                Message message = messageEnumerator.Current;

                paginatedResult.Messages.Add(new AuditMessage
                {
                    Id = message.Id,
                    Label = message.Label,
                    Size = message.BodyStream.Length,
                    BodyType = message.BodyType
                });
            }

            // messageIndex is the number of messages actually skipped, which is less than
            // targetIndex when the queue was shorter than the page start.
            return CompletePage(paginatedResult, messageIndex, totalRecords, pageSize);
        }

        /// <summary>
        /// Updates the paginated result total count and total pages.
        /// </summary>
        private static PaginatedMessages CompletePage(PaginatedMessages paginatedResult, int messagesBeforePage, int totalRecords, int pageSize)
        {
            int messagesSeen = messagesBeforePage + paginatedResult.Messages.Count;

            // A short page means the end of the queue was reached, so the count seen so far
            // replaces the caller's count. A full page keeps the larger of the two. For example,
            // with size 50, 100 messages before the page and 20 on it, the total becomes 120 with
            // 3 pages, whatever totalRecords was.
            paginatedResult.TotalMessageCount = paginatedResult.Messages.Count < pageSize
                ? messagesSeen
                : Math.Max(totalRecords, messagesSeen);

            paginatedResult.TotalPages = Math.Max(1, (int)Math.Ceiling(paginatedResult.TotalMessageCount / (double)pageSize));

            // With no messages at all, the current page is reported as 1, whatever was requested.
            if (paginatedResult.TotalMessageCount == 0)
            {
                paginatedResult.CurrentPage = 1;
            }

            return paginatedResult;
        }

        /// <summary>
        /// Peeks a queue message at an endpoint or relative to a known lookup identifier, returning null when no message exists at that position.
        /// </summary>
        private static Message PeekByLookupId(MessageQueue queue, MessageLookupAction action, long lookupId)
        {
            try
            {
                // A missing message shows up as InvalidOperationException or MessageNotFound, and
                // both become null here. Any other queue error reaches the caller.
                return queue.PeekByLookupId(action, lookupId);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (MessageQueueException ex) when (ex.MessageQueueErrorCode == MessageQueueErrorCode.MessageNotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Peeks the message selected to view the audit log, by lookup identifier when available and by message identifier otherwise.
        /// Returns null when the message is no longer present in the queue.
        /// </summary>
        private static Message PeekMessageForDetail(MessageQueue queue, string messageId, long? lookupId)
        {
            if (lookupId.HasValue)
            {
                try
                {
                    Message messageByLookupId = queue.PeekByLookupId(lookupId.Value);

                    // The message found by lookup identifier is used only if its Id matches.
                    // Otherwise the message is looked up again by Id below.
                    if (string.Equals(messageByLookupId.Id, messageId, StringComparison.OrdinalIgnoreCase))
                    {
                        return messageByLookupId;
                    }
                }
                catch (InvalidOperationException)
                {
                    // InvalidOperationException here means no message has that lookup identifier,
                    // so the message is treated as gone and no lookup by Id is tried.
                    return null;
                }
                catch (Exception ex) when (ex is MessageQueueException || ex is PlatformNotSupportedException)
                {
                    Logger.Warning($"Unable to peek message [{messageId}] by lookup ID in queue [{queue.Path}], peeking by message ID instead: {ex.Message}");
                }
            }

            try
            {
                // PeekById with no timeout throws InvalidOperationException when the Id is not in
                // the queue, and that becomes null.
                return queue.PeekById(messageId);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the nearest remembered anchor to the target queue index for a queue, falling back to queue endpoints (0 or the last index).
        /// </summary>
        private static (int index, long? lookupId) GetNearestAnchor(string queueKey, int totalRecords, int targetIndex)
        {
            int lastIndex = Math.Max(0, totalRecords - 1);

            (int index, long? lookupId) anchor = (0, null);
            // Index 0 is the default anchor, and its distance is the target index itself.
            long anchorDistance = targetIndex;

            // The last index replaces 0 only when it is strictly closer and not before the target.
            // For example, with 1000 records and target 900, the last index 999 (distance 99) wins
            // over 0 (distance 900). With 1001 records and target 500, the tie keeps index 0.
            if (lastIndex - targetIndex >= 0 && lastIndex - targetIndex < anchorDistance)
            {
                anchor = (lastIndex, null);
                anchorDistance = lastIndex - targetIndex;
            }

            lock (QueuePositionsLock)
            {
                // Anchors are used only when they were recorded under the same record count. A
                // different count means indexes may have shifted, so only the endpoints are
                // considered.
                if (QueuePositionsByQueue.TryGetValue(queueKey, out QueuePositions queuePositions) && queuePositions.TotalRecords == totalRecords)
                {
                    foreach (KeyValuePair<int, long> knownPosition in queuePositions.LookupIds)
                    {
                        // The difference is taken as long so it cannot overflow int for extreme
                        // indexes.
                        long distance = Math.Abs(knownPosition.Key - (long)targetIndex);

                        // A strict comparison keeps the earlier candidate on ties, so an endpoint
                        // is preferred over an equally distant anchor.
                        if (distance < anchorDistance)
                        {
                            anchor = (knownPosition.Key, knownPosition.Value);
                            anchorDistance = distance;
                        }
                    }
                }
            }

            return anchor;
        }

        /// <summary>
        /// Remembers the lookup identifier of the message at a queue index so later navigation can start from that anchor.
        /// </summary>
        private static void RememberPosition(string queueKey, int totalRecords, int index, long lookupId)
        {
            lock (QueuePositionsLock)
            {
                // A different record count replaces the whole anchor set, because indexes recorded
                // under the old count may now point at other messages.
                if (!QueuePositionsByQueue.TryGetValue(queueKey, out QueuePositions queuePositions)
                    || queuePositions.TotalRecords != totalRecords)
                {
                    queuePositions = new QueuePositions
                    {
                        TotalRecords = totalRecords
                    };

                    QueuePositionsByQueue[queueKey] = queuePositions;
                }

                // When the cap is reached and the index is new, all anchors are cleared rather
                // than evicting one. Overwriting an existing index never clears.
                if (queuePositions.LookupIds.Count >= MaxQueuePositions && !queuePositions.LookupIds.ContainsKey(index))
                {
                    queuePositions.LookupIds.Clear();
                }

                queuePositions.LookupIds[index] = lookupId;
            }
        }

        /// <summary>
        /// Removes a remembered anchor that no longer matches the queue.
        /// </summary>
        private static void RemovePosition(string queueKey, int index)
        {
            lock (QueuePositionsLock)
            {
                if (QueuePositionsByQueue.TryGetValue(queueKey, out QueuePositions queuePositions))
                {
                    queuePositions.LookupIds.Remove(index);
                }
            }
        }

        /// <summary>
        /// Forgets all remembered anchors for a queue, used when the queue content no longer matches.
        /// </summary>
        private static void ClearPositions(string queueKey)
        {
            lock (QueuePositionsLock)
            {
                QueuePositionsByQueue.Remove(queueKey);
            }
        }

        /// <summary>
        /// Gets the audit log of a message in a private queue as an asynchronous operation.
        /// </summary>
        public Task<AuditEventLog> GetPrivateQueueAuditLogByMessageId(string queueName, string messageId, long? lookupId = default)
        {
            return Task.Factory.StartNew(() => 
            {
                MessageQueue queue = null;

                try
                {
                    queue = new MessageQueue($"FormatName:DIRECT=OS:.\\{queueName}", QueueAccessMode.PeekAndAdmin);
                    queue.MessageReadPropertyFilter.Extension = true;

                    Message message = PeekMessageForDetail(queue, messageId, lookupId);
                    if (message == null)
                    {
                        return null;
                    }

                    message.Formatter = GetFormatter(message.Extension);
                    object body = message.Body;
                    if (body.GetType() != typeof(GalraNoAuditMessage))
                    {
                        return null;
                    }

                    byte[] auditEventBytes = NGEncrypt.DecryptAES(((GalraNoAuditMessage)body).Message, NGEncrypt.sNG_PASSWORD_KEY);
                    body = TransportHelper.ByteArrayToObject(auditEventBytes, message.Formatter is MsmqJsonMessageFormatter);

                    return (AuditEventLog)body;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }
            });
        }

        /// <summary>
        /// Imports message to a queue as an asynchronous operation.
        /// </summary>
        public Task ImportMessageToQueue(List<AuditMessage> auditMessages, string destinationQueue, string importedFileName, IProgress<int> progress = null)
        {
            return Task.Factory.StartNew(() => 
            {
                MessageQueue queue = null;
                int count = 0;

                try
                {
                    // Each sent message asks for arrival and receive acknowledgements, is kept on
                    // disk, may take up to 3 days to reach the queue, and goes to the dead-letter
                    // queue if it fails.
                    queue = new MessageQueue($"Formatname:DIRECT=OS:{SystemInformation.ComputerName}\\{destinationQueue}", QueueAccessMode.Send)
                    {
                        DefaultPropertiesToSend =
                        {
                            AcknowledgeType = AcknowledgeTypes.PositiveArrival | AcknowledgeTypes.PositiveReceive
                                              | AcknowledgeTypes.NegativeReceive | AcknowledgeTypes.NotAcknowledgeReachQueue,

                            Recoverable = true,

                            TimeToReachQueue = new TimeSpan(3, 0, 0, 0),
                            UseDeadLetterQueue = true
                        }
                    };

                    Logger.Info($"*** Started importing audit messages from [{importedFileName}] into the queue [{destinationQueue}] ***.");

                    foreach (AuditMessage message in auditMessages)
                    {
                        // The body is given as a stream of the exported bytes, so the bytes sent
                        // are the exported content rather than a new serialization by the
                        // formatter.
                        Message msmqMessage = new()
                        {
                            Formatter = new BinaryMessageFormatter(),
                            BodyStream = new MemoryStream(message.MessageContent.ConvertToByteArray()),
                            BodyType = message.BodyType,
                            Label = message.Label
                        };

                        // The formatter header is written back into the extension, so GetFormatter
                        // picks the JSON formatter when the imported message is read later.
                        // Without it the message would be read with the binary formatter.
                        if (message.Formatter == "MsmqJsonMessageFormatter")
                        {
                            List<MsmqHeader> headers = [new() { HeaderName = "Formatter", HeaderValue = "MsmqJsonMessageFormatter" }];
                            msmqMessage.Extension = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(headers));
                        }

                        // Each message is sent in its own internal transaction. A failure stops
                        // the import, and messages sent before it stay in the queue.
                        queue.Send(msmqMessage, MessageQueueTransactionType.Single);
                        Logger.Info($"Imported message with ID [{message.Id}].");

                        progress?.Report(++count);
                    }

                    Logger.Info("*** Audit message import complete ***.");
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }
            });
        }

        /// <summary>
        /// Deletes the specified messages from an outgoing queue as an asynchronous operation.
        /// </summary>
        public Task<bool> DeleteOutgoingQueueMessage(string queueName, List<string> messageIds, IProgress<int> progress = null)
        {
            return Task.Factory.StartNew(() =>
            {
                int count = 0;
                MessageQueue queue = null;

                try
                {
                    queue = new MessageQueue($"FormatName:{queueName}", QueueAccessMode.ReceiveAndAdmin);

                    Logger.Info($"*** Started deleting exported messages from [{queueName}] ***.");

                    foreach (string messageId in messageIds)
                    {
                        // ReceiveById removes the message. An Id that is not present throws and
                        // stops the loop, so true is returned only when every Id was removed.
                        queue.ReceiveById(messageId);
                        Logger.Info($"Deleted message with ID [{messageId}].");

                        progress?.Report(++count);
                    }

                    Logger.Info("*** Audit message export complete ***.");

                    return true;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }
            });
        }

        /// <summary>
        /// Deletes the specified messages from a private queue as an asynchronous operation.
        /// </summary>
        public Task<bool> DeletePrivateQueueMessage(string queueName, List<string> messageIds, IProgress<int> progress = null)
        {
            return Task.Factory.StartNew(() =>
            {
                int count = 0;
                MessageQueue queue = null;

                try
                {
                    queue = new MessageQueue($"FormatName:DIRECT=OS:.\\{queueName}", QueueAccessMode.ReceiveAndAdmin);

                    Logger.Info($"*** Started deleting exported messages from [{queueName}] ***.");

                    foreach (string messageId in messageIds)
                    {
                        queue.ReceiveById(messageId);
                        Logger.Info($"Deleted message with ID [{messageId}].");

                        progress?.Report(++count);
                    }

                    Logger.Info("*** Audit message export complete ***.");

                    return true;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    queue?.Close();
                }
            });
        }

        /// <summary>
        /// Moves all messages from one queue to the specified destination queue as an asynchronous operation.
        /// </summary>
        public Task MoveMessages(string sourceQueueName, string destinationQueueName)
        {
            return Task.Factory.StartNew(() => 
            {
                MessageQueue sourceQueue = null;
                MessageQueue destinationQueue = null;

                try
                {
                    sourceQueue = new MessageQueue($"FormatName:DIRECT=OS:.\\{sourceQueueName}", QueueAccessMode.ReceiveAndAdmin);
                    destinationQueue = new MessageQueue($"Formatname:DIRECT=OS:{SystemInformation.ComputerName}\\{destinationQueueName}", QueueAccessMode.Send);

                    Logger.Info($"*** Started moving messages from [{sourceQueueName}] to [{destinationQueueName}]***.");

                    Message message;
                    // Each message is peeked, sent to the destination, and only then removed from
                    // the source. A failure between these steps leaves a copy in both queues
                    // rather than losing the message.
                    while ((message = ReceiveMessage(sourceQueue)) != null)
                    {
                        destinationQueue.Send(message, MessageQueueTransactionType.Single);
                        Logger.Info($"Copied message with ID [{message.Id}] to destination.");

                        // The message is removed by its Id rather than by receiving the head of
                        // the queue, so a message that arrived meanwhile is not the one removed.
                        PurgeMessage(sourceQueue, message.Id);
                        Logger.Info($"Purged message with ID [{message.Id}] from source.");
                    }

                    Logger.Info("*** Move audit message complete ***.");
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {                    
                    sourceQueue?.Close();
                    destinationQueue?.Close();
                }
            });
        }

        /// <summary>
        /// Gets the formatter based on the message extension.
        /// </summary>
        /// <param name="extension">The message extension.</param>
        private IMessageFormatter GetFormatter(byte[] extension)
        {
            try
            {
                // A missing extension, or one of a single byte or less, means no header, so the
                // binary formatter is used. Unparseable headers also fall back to binary in the
                // catch below.
                if (extension == null || extension.Length <= 1)
                {
                    return new BinaryMessageFormatter();
                }

                List<MsmqHeader> headers = JsonSerializer.Deserialize<List<MsmqHeader>>(Encoding.UTF8.GetString(extension));
                if (headers?.FirstOrDefault(h => h.HeaderName == "Formatter")?.HeaderValue == "MsmqJsonMessageFormatter")
                {
                    return new MsmqJsonMessageFormatter();
                }

                return new BinaryMessageFormatter();
            }
            catch (Exception)
            {
                return new BinaryMessageFormatter();
            }
        }

        /// <summary>
        /// Receives a message from a queue if the queue has any messages available.
        /// </summary>
        /// <param name="queue">The queue to receive a message from.</param>
        private Message ReceiveMessage(MessageQueue queue)
        {
            try
            {
                // Peek leaves the message in the source queue until it has been copied to the destination.
                return queue.Peek(TimeSpan.Zero);
            }
            catch (MessageQueueException err)
            {
                // If the queue is empty an IOTimeout is thrown, silently catch this exception
                if (err.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                {
                    // Only IOTimeout, meaning the queue is empty, ends the move quietly. Any other
                    // queue error is rethrown.
                    throw;
                }
            }

            return null;
        }

        /// <summary>
        /// Purges a message from a queue
        /// </summary>
        /// <param name="queue">The queue to purge a message from.</param>
        /// <param name="messageId">The id of the message to purge.</param>
        private void PurgeMessage(MessageQueue queue, string messageId)
        {
            try
            {
                // A zero timeout with IOTimeout swallowed means a message already gone from the
                // source is not an error.
                queue.ReceiveById(messageId, TimeSpan.Zero);
            }
            catch (MessageQueueException err)
            {
                if (err.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                {
                    throw;
                }
            }
        }
    }
}
