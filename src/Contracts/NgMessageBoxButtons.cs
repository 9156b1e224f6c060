namespace GalraNo.AuditMessageRecovery.Contracts
{
    /// <summary>
    /// Button types that can be rendered to the user
    /// </summary>
    public enum NgMessageBoxButtons { Ok, OkCancel, YesNo, YesNoCancel }
}
