// Stand-in for the maker's GalraNo.Contract.Audit.Common and GalraNo.Contract.Audit.Messaging
// libraries, which no registry serves. Written from what src/ reads of an audit event.
using System;
using System.Text;

namespace GalraNo.Contract.Audit.Common
{
    public enum AuditCategory
    {
        General,
        Security,
        Clinical,
        Administrative
    }

    public enum ActionType
    {
        Create,
        Read,
        Update,
        Delete,
        Login,
        Logout
    }

    /// <summary>
    /// One audit event as audit senders serialize it.
    /// </summary>
    [Serializable]
    public class AuditEventLog
    {
        public Guid EventId { get; set; }
        public AuditCategory Category { get; set; }
        public int ActionId { get; set; }
        public ActionType ActionType { get; set; }
        public DateTime EventTimestamp { get; set; }
        public string StationId { get; set; }
        public string ProductDescription { get; set; }
        public int ProcessId { get; set; }
        public Guid SiteId { get; set; }
        public string EnterpriseId { get; set; }
        public string PracticeId { get; set; }
        public Guid PersonId { get; set; }
        public int UserId { get; set; }
        public Guid LocationId { get; set; }
        public int TimeZone { get; set; }
        public string EventMessage { get; set; }
        public string HashCode { get; set; }
        public string HashVersion { get; set; }
    }

    public static class Scrubber
    {
        /// <summary>
        /// Undoes backslash escaping: \\, \", \n, \r and \t. Any other escape stays as it is.
        /// </summary>
        public static string UnEscapeString(string value)
        {
            var result = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char next = i + 1 < value.Length ? value[i + 1] : '\0';
                string unescaped = value[i] != '\\' ? null
                    : next == '\\' ? "\\" : next == '"' ? "\"" : next == 'n' ? "\n" : next == 'r' ? "\r" : next == 't' ? "\t" : null;
                if (unescaped == null)
                {
                    result.Append(value[i]);
                }
                else
                {
                    result.Append(unescaped);
                    i++;
                }
            }

            return result.ToString();
        }
    }
}

namespace GalraNo.Contract.Audit.Messaging
{
    /// <summary>
    /// The body of a queued audit message: the serialized AuditEventLog, AES-encrypted.
    /// </summary>
    [Serializable]
    public class GalraNoAuditMessage
    {
        public byte[] Message { get; set; }
    }
}
