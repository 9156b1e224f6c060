using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.ViewModels;
using GalraNo.AuditMessageRecovery.Views;
using System;
using System.Windows;

namespace GalraNo.AuditMessageRecovery.Common
{
    #region Navigation classes

    public class NavigationController : INavigationController
    {
        private ViewModelBase _currentViewModel;
        private ViewModelBase _previousViewModel;
        public ViewModelBase CurrentViewModel 
        { 
            get { return _currentViewModel; } 
            set 
            {
                // The outgoing view model is disposed, but it is still stored as
                // PreviousViewModel. Anyone who reads that property gets a disposed instance.
                _previousViewModel = _currentViewModel;
                if (_currentViewModel != value)
                {
                    _currentViewModel?.Dispose();
                }
                _currentViewModel = value;
                // This event fires on every assignment, even when the same view model is assigned
                // again, which is then kept undisposed.
                OnCurrentViewModelChanged();
            }
        }
        public ViewModelBase PreviousViewModel => _previousViewModel;

        /// <summary>
        /// Raises an event when currentviewmodel is changed
        /// </summary>
        public event Action CurrentViewModelChanged;

        #region private methods

        /// <summary>
        /// Fires when a view is changed
        /// </summary>
        private void OnCurrentViewModelChanged()
        {
            //If the event is not empty you can fire the event 
            //example: if the event is an object of events with a function attached to it then it can be fired
            CurrentViewModelChanged?.Invoke();            
        }
        #endregion
    }

    #endregion
}
