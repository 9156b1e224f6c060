namespace GalraNo.AuditMessageRecovery.ViewModels
{
    /// <summary>
    /// A node of the queue tree. A container node offers none of the context menu actions.
    /// </summary>
    public abstract class TreeViewItemViewModelBase : ViewModelBase
    {
        public virtual bool IsImportMenuVisible => false;

        public virtual bool IsExportMenuVisible => false;

        public virtual bool IsMoveMessageMenuVisible => false;
    }
}
