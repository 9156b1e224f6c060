/*
 * Holds one queue's listing details, with the message count as an integer and state, times and
 * priority kept as text.
 */
namespace GalraNo.AuditMessageRecovery.Models
{
    public class AuditQueue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string State { get; set; }
        public int MessageCount { get; set; }
        public string MachineName { get; set; }
        public string CreateTime { get; set; }
        public string LastModifyTime { get; set; }
        public string Priority { get; set; }
    }
}
