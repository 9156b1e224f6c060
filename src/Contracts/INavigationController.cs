/*
 * Declares a settable current view model, a read-only previous one, and a change event.
 */
using GalraNo.AuditMessageRecovery.ViewModels;
namespace GalraNo.AuditMessageRecovery.Contracts
{
    public interface INavigationController
    {
        ViewModelBase CurrentViewModel { get; set; }
        ViewModelBase PreviousViewModel { get; }
        event System.Action CurrentViewModelChanged;
    }
}
