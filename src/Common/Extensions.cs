/*
 * Adds small extension helpers. They convert between strings and bytes using the system default
 * encoding, count the messages in an MSMQ queue by walking a cursor, and turn the outgoing-queue
 * state from the MSMQ COM management object into display text. QueueState reads State by late
 * binding and maps the integer through the QUEUE_STATE enum.
 */
using GalraNo.Core.Logging;
using System;
using System.Messaging;
using System.Reflection;

namespace GalraNo.AuditMessageRecovery.Common
{
    /// <summary>
    /// Extensions for byte conversion
    /// </summary>
    public static class ByteConverterExtension
    {
        /// <summary>
        /// On .NET Framework, Encoding.Default is the machine's active ANSI code page, so the byte
        /// form of a string depends on that setting.
        /// </summary>
        static readonly System.Text.Encoding encoder = System.Text.Encoding.Default;

        public static string ConvertToString(this byte[] bytes)
        {
            return encoder.GetString(bytes);
        }

        public static byte[] ConvertToByteArray(this string byteString)
        {
            return encoder.GetBytes(byteString);
        }
    }

    /// <summary>
    /// Extensions for MSMQ
    /// </summary>
    public static class MessageQueueExtension
    {
        public static int MessageCount(this MessageQueue messageQueue)
        {            
            // GetMessageEnumerator2 walks the queue without removing messages, so counting costs
            // one step per message and the result can be stale as soon as it returns. The using
            // statement disposes the cursor.
            using var enumerator = messageQueue.GetMessageEnumerator2();            

            int messageCount = 0;
            while (enumerator.MoveNext())
            {
                messageCount++;
            }
            return messageCount;
        }

        public static string QueueState(this MSMQ.MSMQManagement queueManager)
        {
            try
            {
                // MSMQManagement.State not accessible for Local Machine
                if (queueManager.IsLocal)
                    return string.Empty;

                // State is not declared on the embedded IMSMQManagement interface, so it is
                // fetched with InvokeMember on the COM object. Any failure falls to the catch
                // block and yields "Unknown".
                int outgoingQueueState = (int)queueManager.GetType().InvokeMember("State", BindingFlags.GetProperty, null, queueManager, null);

                return GetMsmqOutgoingQueueState(outgoingQueueState);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());                
            }
            return "Unknown";
        }

        /// <summary>
        /// The cast depends on the QUEUE_STATE declaration order, so 0 reads as "Local connection"
        /// and 6 as "Connected".
        /// </summary>
        private static string GetMsmqOutgoingQueueState(int state)
        {
            switch ((MSMQ.QUEUE_STATE)state)
            {
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_CONNECTED:
                    return "Connected";
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_DISCONNECTED:
                    return "Disconnected";
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_DISCONNECTING:
                    return "Disconnecting";
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_NONACTIVE:
                    return "Inactive";
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_LOCAL_CONNECTION:
                    return "Local connection";
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_NEEDVALIDATE:
                    return "Need validate";
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_ONHOLD:
                    return "On Hold";
                case MSMQ.QUEUE_STATE.MQ_QUEUE_STATE_WAITING:
                    return "Waiting to connect";
                default:
                    return "Unknown";
            }
        }
    }
}
