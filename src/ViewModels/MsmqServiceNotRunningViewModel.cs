/*
 * Holds a retry command for the page shown while message queuing is not running. Each retry asks
 * IAuditMessagingService whether the service now runs and, if so, navigates to a new
 * HomeViewModel; otherwise nothing changes and the page stays.
 */
using GalraNo.AuditMessageRecovery.Contracts;
using Unity;

namespace GalraNo.AuditMessageRecovery.ViewModels
{
    /// <summary>
    /// Shown while the message queuing service is not running; retry opens the home page once it
    /// runs.
    /// </summary>
    public class MsmqServiceNotRunningViewModel : ViewModelBase
    {
        private readonly INavigationController _navigationController;
        private RelayCommand _retryCommand;

        public MsmqServiceNotRunningViewModel(INavigationController navigationController)
        {
            _navigationController = navigationController;
        }

        public RelayCommand RetryCommand
        {
            get
            {
                return _retryCommand ?? (_retryCommand = new RelayCommand(param =>
                {
                    // The service is resolved from the container on each retry rather than held in
                    // a field.
                    if (BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingService>().IsMsmqRunning())
                    {
                        _navigationController.CurrentViewModel = new HomeViewModel();
                    }
                }, canExecute => true));
            }
        }
    }
}
