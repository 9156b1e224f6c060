namespace GalraNo.AuditMessageRecovery.Common
{
    /// <summary>
    /// Result of validating a file before import
    /// </summary>
    public enum FileValidationResult
    {
        /// <summary>
        /// Valid file type
        /// </summary>
        ValidFileType,

        /// <summary>
        /// Invalid file extension
        /// </summary>
        InvalidFileExtension,

        /// <summary>
        /// Unable to read file
        /// </summary>
        UnableToRead,

        /// <summary>
        /// File has already been imported
        /// </summary>
        AlreadyImported,

        /// <summary>
        /// File is empty
        /// </summary>
        Empty,

        /// <summary>
        /// Data file referenced by master file is missing
        /// </summary>
        MissingDataFile,

        /// <summary>
        /// Content hash mismatch - file may be corrupted
        /// </summary>
        IntegrityCheckFailed,

        /// <summary>
        /// Schema version is newer than this tool supports
        /// </summary>
        SchemaVersionMismatch
    }
}
