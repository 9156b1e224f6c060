/*
 * Holds one audit message. Newtonsoft.Json uses opt-in serialization here, so only members marked
 * JsonProperty go to and from JSON, and Size and LookupId are skipped.
 */
using Newtonsoft.Json;

namespace GalraNo.AuditMessageRecovery.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AuditMessage
    {
        [JsonProperty]
        public string Id { get; set; }

        [JsonProperty]
        public string Label { get; set; }

        [JsonProperty]
        public string MessageContent { get; set; }

        public long Size { get; set; }

        public long? LookupId { get; set; }

        [JsonProperty]
        public int BodyType { get; set; }

        [JsonProperty]
        public string Formatter { get; set; }
    }
}
