// Stands in for Message Queuing's System.Messaging.MessageQueue, over the store on disk in
// QueueStore.cs. Only the members that the tool (and its tests, to create a queue) call.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Messaging
{
    public class MessageQueue
    {
        private readonly string _machine;
        private readonly string _queueName;
        private readonly string _directory;

        public MessageQueue(string path, QueueAccessMode accessMode)
        {
            Path = path;
            QueueStore.ParsePath(path, out _machine, out _queueName);
            _directory = QueueStore.QueueDirectory(_machine, _queueName);
        }

        public string Path { get; }

        public string QueueName => "private$\\" + _queueName;

        public string MachineName => _machine;

        /// <summary>
        /// Always empty in this stub; System.Messaging returns the label the queue was given.
        /// </summary>
        public string Label => string.Empty;

        public DateTime CreateTime => Directory.GetCreationTime(_directory);

        public DateTime LastModifyTime => Directory.GetLastWriteTime(_directory);

        public DefaultPropertiesToSend DefaultPropertiesToSend { get; set; } = new DefaultPropertiesToSend();

        public MessagePropertyFilter MessageReadPropertyFilter { get; set; } = new MessagePropertyFilter();

        public static MessageQueue Create(string path)
        {
            var queue = new MessageQueue(path, QueueAccessMode.SendAndReceive);
            Directory.CreateDirectory(queue._directory);
            return queue;
        }

        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            var machine = QueueStore.MachineFolderName(machineName);
            return QueueStore.AllQueues()
                .Where(q => q.machine == machine)
                .Select(q => new MessageQueue($"FormatName:DIRECT=OS:{machine}\\private$\\{q.queueName}", QueueAccessMode.PeekAndAdmin))
                .ToArray();
        }

        public MessageEnumerator GetMessageEnumerator2()
        {
            return new MessageEnumerator(_directory);
        }

        /// <summary>
        /// A BodyStream is stored as it is; with only a Body, the message's Formatter writes it.
        /// </summary>
        public void Send(Message message, MessageQueueTransactionType transactionType)
        {
            if (!Directory.Exists(_directory))
            {
                // Only a missing local queue throws QueueNotFound. For a remote path this stub
                // creates the queue's folder, whereas System.Messaging never creates a queue on
                // Send.
                if (QueueStore.IsLocal(_machine))
                {
                    throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound);
                }

                Directory.CreateDirectory(_directory);
            }

            if (message.BodyStream == null)
            {
                message.Formatter.Write(message, message.Body);
            }

            var body = new MemoryStream();
            message.BodyStream.Position = 0;
            message.BodyStream.CopyTo(body);
            QueueStore.Write(_directory, message, body.ToArray());
        }

        /// <summary>
        /// The timeout is ignored in this stub: an empty queue throws IOTimeout at once, where
        /// System.Messaging waits up to the timeout for a message.
        /// </summary>
        public Message Peek(TimeSpan timeout)
        {
            try
            {
                return PeekByLookupId(MessageLookupAction.First, 0);
            }
            catch (InvalidOperationException)
            {
                throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
            }
        }

        public Message PeekById(string id)
        {
            var message = PeekByLookupId(LookupIdOf(id));
            return string.Equals(message.Id, id, StringComparison.OrdinalIgnoreCase)
                ? message
                : throw new InvalidOperationException($"Message [{id}] is not in the queue.");
        }

        public Message ReceiveById(string id)
        {
            var message = PeekById(id);
            return QueueStore.Delete(_directory, message.LookupId)
                ? message
                : throw new InvalidOperationException($"Message [{id}] is not in the queue.");
        }

        /// <summary>
        /// A message that is not in the queue times out at once, whatever the timeout.
        /// </summary>
        public Message ReceiveById(string id, TimeSpan timeout)
        {
            try
            {
                return ReceiveById(id);
            }
            catch (InvalidOperationException)
            {
                throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
            }
        }

        public Message PeekByLookupId(long lookupId)
        {
            QueueStore.EnsureExists(_directory);
            return QueueStore.Read(_directory, lookupId)
                ?? throw new InvalidOperationException($"No message with lookup id [{lookupId}] is in the queue.");
        }

        public Message PeekByLookupId(MessageLookupAction action, long lookupId)
        {
            while (true)
            {
                List<long> ids = QueueStore.LookupIds(_directory);
                long? target;
                switch (action)
                {
                    case MessageLookupAction.First:
                        target = ids.Count > 0 ? ids[0] : (long?)null;
                        break;
                    case MessageLookupAction.Last:
                        target = ids.Count > 0 ? ids[ids.Count - 1] : (long?)null;
                        break;
                    case MessageLookupAction.Next:
                        target = ids.Where(id => id > lookupId).Cast<long?>().FirstOrDefault();
                        break;
                    case MessageLookupAction.Previous:
                        target = ids.Where(id => id < lookupId).Cast<long?>().LastOrDefault();
                        break;
                    default:
                        target = ids.Contains(lookupId) ? lookupId : (long?)null;
                        break;
                }

                if (target == null)
                {
                    throw new InvalidOperationException($"No message at {action} of lookup id [{lookupId}].");
                }

                var message = QueueStore.Read(_directory, target.Value);
                if (message != null)
                {
                    return message;
                }
            }
        }

        /// <summary>
        /// Does nothing in this stub; in System.Messaging, Close frees the resources the queue
        /// holds.
        /// </summary>
        public void Close()
        {
        }

        private static long LookupIdOf(string id)
        {
            int separator = id?.LastIndexOf('\\') ?? -1;
            return separator >= 0 && long.TryParse(id.Substring(separator + 1), out long lookupId)
                ? lookupId
                : throw new InvalidOperationException($"Message [{id}] is not in the queue.");
        }
    }

    /// <summary>
    /// A forward cursor: it skips messages removed behind it and sees messages added ahead of it.
    /// </summary>
    public class MessageEnumerator : IDisposable
    {
        private readonly string _directory;
        private List<long> _ids;
        private int _next;
        private long _position;

        internal MessageEnumerator(string directory)
        {
            _directory = directory;
        }

        public Message Current { get; private set; }

        public bool MoveNext()
        {
            for (int pass = _ids == null ? 1 : 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    _ids = QueueStore.LookupIds(_directory).Where(id => id > _position).ToList();
                    _next = 0;
                }

                while (_next < _ids.Count)
                {
                    _position = _ids[_next++];
                    Current = QueueStore.Read(_directory, _position);
                    if (Current != null)
                    {
                        return true;
                    }
                }
            }

            Current = null;
            return false;
        }

        /// <summary>
        /// Returns at once in this stub; System.Messaging waits up to the timeout for a message to
        /// arrive before returning false.
        /// </summary>
        public bool MoveNext(TimeSpan timeout)
        {
            return MoveNext();
        }

        public void Dispose()
        {
        }
    }
}
