using System;

namespace GalraNo.AuditMessageRecovery.Common
{
    /// <summary>
    /// Wrapper around exported audit messages that carries metadata for integrity,
    /// encryption, and schema compatibility checks.
    /// </summary>
    public class FileEnvelope
    {
        /// <summary>
        /// Version of the serialization schema.
        /// </summary>
        public int SchemaVersion { get; set; }

        /// <summary>
        /// Hash of the payload. Used to detect transmission corruption.
        /// </summary>
        public string ContentHash { get; set; }

        /// <summary>
        /// Encrypted serialized data.
        /// </summary>
        public string EncryptedPayload { get; set; }

        /// <summary>
        /// Identifier of the machine that exported this file.
        /// </summary>
        public string ExportMachineId { get; set; }

        /// <summary>
        /// Windows username of the user who exported this file.
        /// </summary>
        public string ExportUsername { get; set; }

        /// <summary>
        /// UTC timestamp of when the file was exported.
        /// </summary>
        public string ExportedAtUtc { get; set; }

        /// <summary>
        /// .NET Framework version of the exporting machine.
        /// </summary>
        public string DotNetFrameworkVersion { get; set; }

        /// <summary>
        /// Serialization schema version. Increment when the wire format changes.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
    }
}
