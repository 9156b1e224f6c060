/*
 * Serves as the root view model. It exposes the injected navigation controller's current view
 * model for binding, and on construction picks the first screen: the home screen when the
 * messaging service reports MSMQ running, otherwise a not-running screen.
 */
using GalraNo.AuditMessageRecovery.BootStrapper;
using GalraNo.AuditMessageRecovery.Contracts;
using Unity;

namespace GalraNo.AuditMessageRecovery.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        public ViewModelBase CurrentViewModel
        {
            get { return _navigationController.CurrentViewModel; }
        }
        private readonly INavigationController _navigationController;
        private readonly IAuditMessagingService _auditMessagingService;

        public MainViewModel(INavigationController navigationController)
        {
            _auditMessagingService = BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingService>();
            _navigationController = navigationController;
            // Subscribing before the first assignment means choosing the initial screen also
            // raises the CurrentViewModel notification.
            _navigationController.CurrentViewModelChanged += OnCurrentViewModelChanged;

            if (_auditMessagingService.IsMsmqRunning())
            {
                _navigationController.CurrentViewModel = new HomeViewModel();
            }
            else
            {
                _navigationController.CurrentViewModel = new MsmqServiceNotRunningViewModel(navigationController);
            }
        }

        private void OnCurrentViewModelChanged()
        {
            OnPropertyChanged(nameof(CurrentViewModel));
        }
    }
}
