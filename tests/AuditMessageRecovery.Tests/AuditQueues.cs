using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.ViewModels;
using GalraNo.Audit.Transport;
using GalraNo.Contract.Audit.Common;
using GalraNo.Contract.Audit.Messaging;
using GalraNo.Core.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Text;
using System.Threading.Tasks;
using Unity;

namespace GalraNo.AuditMessageRecovery.Tests
{
    /// <summary>
    /// Queues in the MSMQ stand-in under one temporary root, filled as audit senders fill them,
    /// and the services as the program resolves them.
    /// </summary>
    internal static class AuditQueues
    {
        /// <summary>
        /// The GUID gives each test run its own root, so queues left by earlier runs do not show up
        /// in listings.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "audit-recovery-tests-" + Guid.NewGuid().ToString("N"));

        static AuditQueues()
        {
            // Without this, the store falls back to a folder under the local application data,
            // which is shared across runs.
            Environment.SetEnvironmentVariable("MSMQ_STANDIN_ROOT", Path.Combine(Root, "msmq"));
        }

        public static IAuditMessagingService MessagingService => BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingService>();

        public static IAuditFileService FileService => BootStrapper.BootStrapper.Container.Resolve<IAuditFileService>();

        /// <summary>
        /// Creates a private queue of this machine with a unique name ending in the suffix; returns
        /// its queue name as the tool lists it.
        /// </summary>
        public static string CreatePrivate(string suffix = ".auditmessaging")
        {
            // The eight hex characters keep names unique among tests that share the root, for
            // example "qab12cd34.auditmessaging". The suffix decides whether the tool lists the
            // queue: MessagingTests expects a queue ending in ".other" to be left out.
            string name = "q" + Guid.NewGuid().ToString("N").Substring(0, 8) + suffix;
            MessageQueue.Create($".\\private$\\{name}");
            return $"private$\\{name}";
        }

        /// <summary>
        /// The number sets ActionId, ProcessId (4000 + n), UserId (70 + n) and HashCode ("hash" +
        /// n), so a message can be matched to its event. StationId is padded with spaces and
        /// EventMessage holds backslash escapes, so tests can check the trimmed and unescaped
        /// values the detail view shows. The fixed timestamp lets tests compare it exactly.
        /// </summary>
        public static AuditEventLog Event(int number) => new AuditEventLog
        {
            EventId = Guid.NewGuid(),
            Category = AuditCategory.Security,
            ActionId = number,
            ActionType = ActionType.Update,
            EventTimestamp = new DateTime(2026, 1, 2, 3, 4, 5),
            StationId = " station-" + number + " ",
            ProductDescription = "product",
            ProcessId = 4000 + number,
            SiteId = Guid.NewGuid(),
            EnterpriseId = "ent",
            PracticeId = "practice",
            PersonId = Guid.NewGuid(),
            UserId = 70 + number,
            LocationId = Guid.NewGuid(),
            TimeZone = -5,
            EventMessage = "line one\\nsaid \\\"hi\\\"",
            HashCode = "hash" + number,
            HashVersion = "v1"
        };

        /// <summary>
        /// Sends events as audit senders do, labelled "m0", "m1", ...; a JSON body carries the
        /// Formatter header.
        /// </summary>
        public static List<AuditEventLog> Send(string formatName, int count, bool json = false)
        {
            var queue = new MessageQueue(formatName, QueueAccessMode.Send);
            var events = new List<AuditEventLog>();
            for (int i = 0; i < count; i++)
            {
                var auditEvent = Event(i);
                var message = new Message
                {
                    Label = "m" + i,
                    Formatter = json ? new MsmqJsonMessageFormatter() : new BinaryMessageFormatter(),
                    Body = new GalraNoAuditMessage
                    {
                        Message = NGEncrypt.EncryptAES(TransportHelper.ObjectToByteArray(auditEvent, json), NGEncrypt.sNG_PASSWORD_KEY)
                    }
                };
                // Only JSON-formatted messages get this extension header naming
                // MsmqJsonMessageFormatter; binary ones are sent without it.
                if (json)
                {
                    message.Extension = Encoding.UTF8.GetBytes("[{\"HeaderName\":\"Formatter\",\"HeaderValue\":\"MsmqJsonMessageFormatter\"}]");
                }

                queue.Send(message, MessageQueueTransactionType.Single);
                events.Add(auditEvent);
            }

            // Events come back in send order, so index i is the event of the message labelled "m"
            // + i.
            return events;
        }

        /// <summary>
        /// For "private$\qab12cd34.auditmessaging" this gives
        /// "FormatName:DIRECT=OS:.\private$\qab12cd34.auditmessaging"; the store maps the machine
        /// "." to this machine's folder.
        /// </summary>
        public static string PrivateFormatName(string queueName) => $"FormatName:DIRECT=OS:.\\{queueName}";

        /// <summary>
        /// Single throws unless the listing holds exactly one queue with this name.
        /// </summary>
        public static async Task<AuditQueueViewModel> Private(string queueName) =>
            (await MessagingService.GetAuditPrivateQueues()).Single(q => q.QueueName == queueName);

        /// <summary>
        /// Labels and bodies of the messages in a queue, in order.
        /// </summary>
        public static List<(string label, byte[] body)> Contents(string formatName)
        {
            var contents = new List<(string, byte[])>();
            // No message is removed while walking the enumerator. The cast relies on the store
            // handing bodies back as MemoryStreams.
            using (var enumerator = new MessageQueue(formatName, QueueAccessMode.PeekAndAdmin).GetMessageEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    contents.Add((enumerator.Current.Label, ((MemoryStream)enumerator.Current.BodyStream).ToArray()));
                }
            }

            return contents;
        }
    }
}
