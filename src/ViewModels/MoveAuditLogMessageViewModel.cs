/*
 * Lets the user pick a destination among the home page's private queues and asks
 * IAuditMessagingService, resolved from the BootStrapper container, to move the source queue's
 * messages there. MoveCommand runs MoveMessages, which first requires a destination and a Yes
 * confirmation. It then shows the busy state around the awaited move, reports success, or logs and
 * reports a failure. Either way it closes the dialog by setting the controller's CurrentViewModel
 * to null. CancelCommand closes the dialog the same way without moving anything. IsMessagesMoved
 * turns true only when the move returns without throwing.
 */
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;

namespace GalraNo.AuditMessageRecovery.ViewModels
{
    /// <summary>
    /// The move dialog: moves every message of the source private queue to another private queue,
    /// then closes by clearing the dialog controller's view model.
    /// </summary>
    public class MoveAuditLogMessageViewModel : ViewModelBase
    {
        private readonly INavigationController _dialogController;
        private readonly IAuditMessagingService _auditMessagingService;
        private RelayCommand _moveCommand;
        private RelayCommand _cancelCommand;

        public MoveAuditLogMessageViewModel(INavigationController dialogController, string sourceQueueName, HomeViewModel home)
        {
            _dialogController = dialogController;
            _auditMessagingService = BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingService>();
            SourceQueueName = sourceQueueName;
            // Only private-queue containers are offered, and the source name is removed so a queue
            // is never its own target. Given queues a, b and c with source b, the list is [a, c].
            // With no containers loaded the list is empty rather than null, and a name found in
            // two containers appears twice.
            DestinationQueues = home.AuditQueueContainers?
                .Where(c => c.ContainerType == QueueContainerType.PrivateQueue)
                .SelectMany(c => c.AuditQueues)
                .Select(q => q.QueueName)
                .Where(name => name != sourceQueueName)
                .ToList() ?? new List<string>();
        }

        public string SourceQueueName { get; }

        public List<string> DestinationQueues { get; }

        public string SelectedDestinationQueue { get; set; }

        public bool IsMessagesMoved { get; private set; }

        public RelayCommand MoveCommand
        {
            get
            {
                return _moveCommand ?? (_moveCommand = new RelayCommand(param =>
                {
                    MoveMessages();
                }, canExecute => true));
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new RelayCommand(param =>
                {
                    _dialogController.CurrentViewModel = null;
                }, canExecute => true));
            }
        }

        /// <summary>
        /// This is async void because the command delegate calls it. A failed move is caught below
        /// rather than escaping to the caller.
        /// </summary>
        private async void MoveMessages()
        {
            // A missing destination only warns. It returns before the close at the end, so the
            // dialog stays open.
            if (string.IsNullOrEmpty(SelectedDestinationQueue))
            {
                DialogServices.ShowMessageBox(DialogMessages.DestinationQueueRequiredMessage,
                    DialogMessages.DefaultMessageDialogTitle, NgMessageBoxButtons.Ok, NgIconType.Warning);
                return;
            }

            // Any answer but Yes also returns early, leaving the dialog open with nothing moved.
            if (DialogServices.ShowMessageBox(DialogMessages.MoveMessageConfirmationMessage,
                DialogMessages.DefaultMessageDialogTitle, NgMessageBoxButtons.YesNo, NgIconType.Question) != NgMessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                DialogServices.SetBusyState();
                await _auditMessagingService.MoveMessages(SourceQueueName, SelectedDestinationQueue);
                // This is reached only after the awaited move returns, so a failure leaves the
                // flag false.
                IsMessagesMoved = true;
                DialogServices.SetIdleState();
                DialogServices.ShowMessageBox(DialogMessages.MoveMessageSuccessMessage,
                    DialogMessages.DefaultMessageDialogTitle, NgMessageBoxButtons.Ok, NgIconType.Information);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                // The busy state is cleared on the failure path too, before the error box, so the
                // UI never stays busy after an exception.
                DialogServices.SetIdleState();
                DialogServices.ShowMessageBox(DialogMessages.MoveQueueErrorMessage,
                    DialogMessages.DefaultMessageDialogTitle, NgMessageBoxButtons.Ok, NgIconType.Error);
            }

            // Reached after success and after a handled failure alike, so only the two early
            // returns keep the dialog open.
            _dialogController.CurrentViewModel = null;
        }
    }
}
