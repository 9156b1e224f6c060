using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using System;
using System.ComponentModel;
using Unity;

namespace GalraNo.AuditMessageRecovery.ViewModels
{
    /// <summary>
    /// Base of every view model: change notification, the dialog services, and the busy state and
    /// transfer count that the Home view's busy overlay shows.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private IDialogHelper _dialogServices;
        private bool _isJobInProgress;
        private string _progressText;
        private string _transferAction;
        private string _transferUnit;
        private int _transferProcessed;
        private int _transferTotal;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Resolved on first use, so view models built by the services never touch the dialogs.
        /// </summary>
        protected IDialogHelper DialogServices
        {
            get { return _dialogServices ?? (_dialogServices = BootStrapper.BootStrapper.Container.Resolve<IDialogHelper>()); }
        }

        public bool IsJobInProgress
        {
            get => _isJobInProgress;
            private set
            {
                _isJobInProgress = value;
                OnPropertyChanged(nameof(IsJobInProgress));
            }
        }

        public string ProgressText
        {
            get => _progressText;
            set
            {
                _progressText = value;
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        /// <summary>
        /// For example "120 of 500 messages exported"; empty while no transfer has a total.
        /// </summary>
        public string TransferProgressText
        {
            get
            {
                return _transferAction == null || _transferTotal <= 0
                    ? string.Empty
                    : $"{_transferProcessed:N0} of {_transferTotal:N0} {_transferUnit} {_transferAction}";
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Busy progress

        protected void ShowBusyProgress(string text)
        {
            ProgressText = text;
            IsJobInProgress = true;
            DialogServices.SetBusyState();
        }

        protected void HideBusyProgress()
        {
            ResetTransferProgress();
            ProgressText = string.Empty;
            IsJobInProgress = false;
            DialogServices.SetIdleState();
        }

        /// <summary>
        /// A message that is not empty closes an export or import in an information box.
        /// </summary>
        protected void HideBusyProgress(string message)
        {
            HideBusyProgress();
            if (!string.IsNullOrEmpty(message))
            {
                DialogServices.ShowMessageBox(message, DialogMessages.DefaultMessageDialogTitle, NgMessageBoxButtons.Ok, NgIconType.Information);
            }
        }

        protected void StartTransferProgress(string action, int total, string unit)
        {
            _transferAction = action;
            _transferUnit = unit;
            _transferProcessed = 0;
            _transferTotal = total;
            OnPropertyChanged(nameof(TransferProgressText));
        }

        protected void UpdateTransferProgress(TransferProgress progress)
        {
            _transferProcessed = progress.Processed;
            _transferTotal = progress.Total;
            if (progress.ItemName != null)
            {
                _transferUnit = progress.ItemName;
            }

            if (progress.Status != null)
            {
                ProgressText = progress.Status;
            }

            OnPropertyChanged(nameof(TransferProgressText));
        }

        protected void ResetTransferProgress()
        {
            _transferAction = null;
            OnPropertyChanged(nameof(TransferProgressText));
        }

        #endregion

        /// <summary>
        /// View models hold nothing to release; a disposed one can be shown again.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
