/*
 * Names two kinds of queue container: private queues and outgoing queues.
 */
namespace GalraNo.AuditMessageRecovery.ViewModels
{
    public enum QueueContainerType
    {
        PrivateQueue,
        OutgoingQueue
    }
}
