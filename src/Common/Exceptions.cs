using System;

namespace GalraNo.AuditMessageRecovery.Common
{
    /// <summary>
    /// Exception thrown when a file's schema version is newer than this tool supports.
    /// </summary>
    [Serializable]
    public class SchemaVersionMismatchException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SchemaVersionMismatchException"/> class.
        /// </summary>
        /// <param name="message">Error message describing the version mismatch.</param>
        public SchemaVersionMismatchException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when file content fails integrity verification (e.g. checksum mismatch).
    /// </summary>
    [Serializable]
    public class FileIntegrityException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileIntegrityException"/> class.
        /// </summary>
        /// <param name="message">Error message describing the integrity failure.</param>
        public FileIntegrityException(string message) : base(message)
        {
        }
    }
}
