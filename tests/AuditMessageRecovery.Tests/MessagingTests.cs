using GalraNo.AuditMessageRecovery.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Threading.Tasks;
using Xunit;
using static GalraNo.AuditMessageRecovery.Tests.AuditQueues;

namespace GalraNo.AuditMessageRecovery.Tests
{
    public class MessagingTests
    {
        [Fact]
        public async Task ListsAuditPrivateQueuesWithCountsAndOutgoingQueuesWithState()
        {
            string audit = CreatePrivate();
            string failed = CreatePrivate(".auditmessaging.failedqueue");
            // Only names ending in .auditmessaging or .auditmessaging.failedqueue are expected
            // among audit queues; the .other queue must be left out.
            string other = CreatePrivate(".other");
            Send(PrivateFormatName(audit), 3);
            string remote = "REMOTE" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            Send($"FormatName:DIRECT=OS:{remote}\\private$\\sales.auditmessaging", 2);

            var privateQueues = await MessagingService.GetAuditPrivateQueues();
            Assert.Equal(3, privateQueues.Single(q => q.QueueName == audit).MessageCount);
            // An empty audit queue is still listed, with a count of zero.
            Assert.Equal(0, privateQueues.Single(q => q.QueueName == failed).MessageCount);
            Assert.DoesNotContain(privateQueues, q => q.QueueName == other);
            Assert.All(privateQueues, q => Assert.Equal(QueueContainerType.PrivateQueue, q.ContainerType));

            var outgoing = (await MessagingService.GetAuditOutgoingQueues()).Single(q => q.MachineName == remote);
            // Outgoing queues are named by their direct format name, without the FormatName:
            // prefix.
            Assert.Equal($"DIRECT=OS:{remote}\\private$\\sales.auditmessaging", outgoing.QueueName);
            Assert.Equal(2, outgoing.MessageCount);
            Assert.Equal("Waiting to connect", outgoing.State);
            Assert.Equal(QueueContainerType.OutgoingQueue, outgoing.ContainerType);
        }

        [Fact]
        public async Task PagesHoldTheMessagesInOrderWhateverTheOrderOfVisits()
        {
            string queueName = CreatePrivate();
            // 23 messages in pages of 5 give 5 pages, the last holding 3.
            Send(PrivateFormatName(queueName), 23);
            var queue = await Private(queueName);

            var inOrder = new List<string>();
            for (int page = 1; page <= 5; page++)
            {
                var result = await MessagingService.GetPrivateQueueAuditMessagesPaginated(queue, page, 5);
                Assert.Equal(5, result.TotalPages);
                Assert.Equal(page, result.CurrentPage);
                Assert.All(result.Messages, m => Assert.Same(queue, m.ParentQueue));
                inOrder.AddRange(result.Messages.Select(m => m.Label));
            }

            Assert.Equal(Enumerable.Range(0, 23).Select(i => "m" + i), inOrder);

            // Visiting pages out of order, and page 5 twice, must give the same slices as the
            // first pass, so a page cannot depend on the page read before it.
            foreach (int page in new[] { 5, 1, 4, 2, 5, 3 })
            {
                var labels = (await MessagingService.GetPrivateQueueAuditMessagesPaginated(queue, page, 5)).Messages.Select(m => m.Label);
                Assert.Equal(inOrder.Skip((page - 1) * 5).Take(5), labels);
            }
        }

        [Fact]
        public async Task AnOutgoingQueuePages()
        {
            string remote = "PAGED" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            Send($"FormatName:DIRECT=OS:{remote}\\private$\\x.auditmessaging", 7);
            var queue = (await MessagingService.GetAuditOutgoingQueues()).Single(q => q.MachineName == remote);

            // Page 2 with a size of 4 over 7 messages holds indices 4 to 6.
            var lastPage = await MessagingService.GetOutgoingQueueAuditMessagesPaginated(queue, 2, 4);

            Assert.Equal(new[] { "m4", "m5", "m6" }, lastPage.Messages.Select(m => m.Label));
            Assert.Equal(7, lastPage.TotalMessageCount);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task TheSelectedMessageShowsItsAuditEvent(bool json)
        {
            string queueName = CreatePrivate();
            var sent = Send(PrivateFormatName(queueName), 2, json)[1];
            var queue = await Private(queueName);
            var node = queue.DefaultMessagesNode;
            // Index 1 is the second message sent, whose event is in sent.
            var message = (await MessagingService.GetPrivateQueueAuditMessagesPaginated(queue, 1, 10)).Messages[1];

            // Setting SelectedMessage starts loading the detail without awaiting it. The loop
            // polls until HashVersion is set, giving up after 200 waits of 25 ms, about 5 seconds.
            node.SelectedMessage = message;
            for (int wait = 0; wait < 200 && node.HashVersion == null; wait++)
            {
                await Task.Delay(25);
            }

            Assert.Equal(sent.EventId, node.EventId);
            Assert.Equal((int)sent.Category, node.Category);
            Assert.Equal(sent.ActionType, node.ActionType);
            Assert.Equal(sent.EventTimestamp, node.EventTimestamp);
            // The view shows StationId trimmed and EventMessage with its escapes turned into a
            // real newline and quotes.
            Assert.Equal("station-1", node.StationId);
            Assert.Equal(sent.PersonId, node.PersonId);
            Assert.Equal(sent.UserId, node.UserId);
            Assert.Equal("line one\nsaid \"hi\"", node.EventMessage);
            Assert.Equal("hash1", node.HashCode);
        }

        [Fact]
        public async Task AMessageNoLongerInTheQueueHasNoDetail()
        {
            string queueName = CreatePrivate();
            Send(PrivateFormatName(queueName), 1);
            var message = (await MessagingService.GetPrivateQueueAuditMessagesPaginated(await Private(queueName), 1, 10)).Messages.Single();
            // Receiving by id removes the message, so both lookups, with and without the lookup
            // id, must return null.
            new MessageQueue(PrivateFormatName(queueName), QueueAccessMode.ReceiveAndAdmin).ReceiveById(message.MessageId);

            Assert.Null(await MessagingService.GetPrivateQueueAuditMessageDetail(queueName, message.MessageId, message.LookupId));
            Assert.Null(await MessagingService.GetPrivateQueueAuditMessageDetail(queueName, message.MessageId));
        }

        [Fact]
        public async Task MoveTakesEveryMessageToTheOtherQueueInOrder()
        {
            string source = CreatePrivate(".auditmessaging.failedqueue");
            string destination = CreatePrivate();
            Send(PrivateFormatName(source), 4);
            var bodies = Contents(PrivateFormatName(source));

            // The move must empty the source and leave labels and bodies unchanged, in the same
            // order, in the destination.
            await MessagingService.MoveMessages(source, destination);

            Assert.Empty(Contents(PrivateFormatName(source)));
            var moved = Contents(PrivateFormatName(destination));
            Assert.Equal(bodies.Select(b => b.label), moved.Select(m => m.label));
            Assert.Equal(bodies.Select(b => b.body), moved.Select(m => m.body));
        }
    }
}
