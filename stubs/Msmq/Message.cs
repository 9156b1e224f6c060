// Stands in for Message Queuing's System.Messaging message, formatter, filter, error and enum
// types: only the members that the tool and its audit senders use.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.Messaging
{
    public class Message
    {
        private object _body;

        public string Id { get; internal set; }

        public long LookupId { get; internal set; }

        public string Label { get; set; }

        /// <summary>
        /// Read through the Formatter when the message came from a queue.
        /// </summary>
        public object Body
        {
            get => _body ?? (_body = Formatter.Read(this));
            set => _body = value;
        }

        public Stream BodyStream { get; set; }

        public int BodyType { get; set; }

        /// <summary>
        /// Starts null in this stub, unlike System.Messaging, where a new Message gets an
        /// XmlMessageFormatter. Here, reading Body when neither a body nor a formatter is set
        /// throws.
        /// </summary>
        public IMessageFormatter Formatter { get; set; }

        public byte[] Extension { get; set; } = new byte[0];
    }

    public interface IMessageFormatter : ICloneable
    {
        bool CanRead(Message message);

        object Read(Message message);

        void Write(Message message, object obj);
    }

    public class BinaryMessageFormatter : IMessageFormatter
    {
        private const int BinaryBodyType = 768;

        public bool CanRead(Message message)
        {
            return message.BodyStream != null && message.BodyType == BinaryBodyType;
        }

        public object Read(Message message)
        {
            message.BodyStream.Position = 0;
            return new BinaryFormatter().Deserialize(message.BodyStream);
        }

        public void Write(Message message, object obj)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            message.BodyStream = stream;
            message.BodyType = BinaryBodyType;
        }

        public object Clone()
        {
            return new BinaryMessageFormatter();
        }
    }

    /// <summary>
    /// The stand-in always reads every property; the filter only keeps what it was told.
    /// </summary>
    public class MessagePropertyFilter : ICloneable
    {
        public bool Extension { get; set; }

        public bool LookupId { get; set; }

        public void ClearAll()
        {
            Extension = false;
            LookupId = false;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public class DefaultPropertiesToSend
    {
        public AcknowledgeTypes AcknowledgeType { get; set; }

        public bool Recoverable { get; set; }

        public TimeSpan TimeToReachQueue { get; set; }

        public bool UseDeadLetterQueue { get; set; }

        public MessagePriority Priority { get; set; } = MessagePriority.Normal;
    }

    public class MessageQueueException : Exception
    {
        public MessageQueueException(MessageQueueErrorCode errorCode) : base($"Message Queuing error: {errorCode}.")
        {
            MessageQueueErrorCode = errorCode;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; }
    }

    /// <summary>
    /// These members take the values 0 to 2 in this stub, while System.Messaging gives them the
    /// service's own negative error codes, so compare them only by name.
    /// </summary>
    public enum MessageQueueErrorCode
    {
        IOTimeout,
        MessageNotFound,
        QueueNotFound
    }

    public enum QueueAccessMode
    {
        Send,
        SendAndReceive,
        PeekAndAdmin,
        ReceiveAndAdmin
    }

    [Flags]
    public enum AcknowledgeTypes
    {
        None = 0,
        PositiveArrival = 1,
        PositiveReceive = 2,
        NegativeReceive = 4,
        NotAcknowledgeReachQueue = 8
    }

    public enum MessageQueueTransactionType
    {
        None,
        Single
    }

    public enum MessageLookupAction
    {
        Current,
        Next,
        Previous,
        First,
        Last
    }

    public enum MessagePriority
    {
        Normal
    }
}
