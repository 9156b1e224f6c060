namespace GalraNo.AuditMessageRecovery.Contracts
{
    /// <summary>
    /// The result type selected by the user
    /// </summary>
    public enum NgMessageBoxResult { Ok, Cancel, Yes, No }
}
