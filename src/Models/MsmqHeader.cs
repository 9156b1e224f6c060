/*
 * Pairs one message header name with its value, both as strings.
 */
namespace GalraNo.AuditMessageRecovery.Models
{
    internal class MsmqHeader
    {
        public string HeaderName { get; set; }
        public string HeaderValue { get; set; }
    }
}
