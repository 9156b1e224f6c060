namespace GalraNo.AuditMessageRecovery.Common
{
    /// <summary>
    /// Exported file information
    /// </summary>
    public class ExportFileInfo
    {
        /// <summary>
        /// The name of the data file, relative to the export sub-folder named in the master file.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Number of messages
        /// </summary>
        public int MessageCount { get; set; } = 0;

        /// <summary>
        /// Start index of the audit message(s) from particular message queue
        /// </summary>
        public int StartIndex { get; set; }

        /// <summary>
        /// End index of the audit message(s) in particular message queue
        /// </summary>
        public int EndIndex { get; set; }

        /// <summary>
        /// Whether this file has already been imported by the user
        /// </summary>
        public bool HasImported { get; set; } = false;
    }
}
