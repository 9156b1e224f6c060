namespace GalraNo.AuditMessageRecovery.Contracts
{
    /// <summary>
    /// Icon types that can be displayed
    /// </summary>
    public enum NgIconType { Error, Information, Warning, Question, Hand }
}
