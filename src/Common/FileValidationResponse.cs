/*
 * Pairs a pass/fail flag with the FileValidationResult that explains it.
 */
namespace GalraNo.AuditMessageRecovery.Common
{
    public class FileValidationResponse
    {
        public bool IsValid { get; set; }
        public FileValidationResult ValidationResult { get; set; }
    }
    
}
