/*
 * Runs the main screen of the audit message tool. It loads a tree with two branches, outgoing
 * queues and private queues, from the messaging service. When the user picks a tree node, it
 * changes the sub-page and sets which of the import, export and move buttons are on. It also runs
 * the export-to-file and import-from-master-file jobs and opens the move dialog in a modal slot.
 * All of these read the same shared selection in _selectedItem, and each job reloads the queue
 * tree afterwards so message counts stay current. A background version check starts when the
 * object is built.
 */
using GalraNo.AuditMessageRecovery.BootStrapper;
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.Properties;
using GalraNo.Core.Logging;
using GalraNo.iFX.AutoUpgrade;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Unity;

namespace GalraNo.AuditMessageRecovery.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// The same filter is passed to both the save and open dialogs, so only .txt files are
        /// offered for export and import.
        /// </summary>
        private const string defaultFilters = "TXT Files(*.txt) | *.txt";
        /// <summary>
        /// Holds the modal dialog slot. Its change event shows or hides the overlay and may reload
        /// the queues after a move.
        /// </summary>
        private readonly INavigationController _navigationDialogController;
        /// <summary>
        /// Holds the content area beside the tree, which selection changes replace.
        /// </summary>
        private readonly INavigationController _subPageNavigationController;
        private readonly IAuditMessagingService _auditMessagingService;
        private readonly IAuditFileService _auditFileService;
        /// <summary>
        /// LoadMessageQueuesAsync assigns this field directly and raises the AuditQueueContainers
        /// notification itself, without going through the setter.
        /// </summary>
        private ObservableCollection<AuditQueueContainerViewModel> _auditQueueContainers;
        /// <summary>
        /// Can hold a container node, a queue node or a message node. Several methods switch on its
        /// runtime type to decide what the selection means.
        /// </summary>
        private object _selectedItem;
        private bool _isEnabledImportButton;
        private bool _isEnabledMoveButton;
        private bool _isEnabledExportButton;
        private bool _isVisibleModalDialog;
        /// <summary>
        /// When false, export ignores _messageCountToExport and takes every available message.
        /// </summary>
        private bool _exportLimited;
        private int? _messageCountToExport;
        #endregion

        #region Declare Events

        /// <summary>
        /// Raised by the SelectedItem setter. The constructor subscribes this class's own handler,
        /// which swaps the sub-page and updates the buttons.
        /// </summary>
        public event Action<object> SelectedTreeViewItemChanged;

        #endregion

        #region Declare Binding Properties

        /// <summary>
        /// Reads straight through to the controller. OnCurrentSubPageViewModelChanged raises the
        /// change notification.
        /// </summary>
        public ViewModelBase CurrentSubPageViewModel
        {
            get { return _subPageNavigationController.CurrentViewModel; }
        }

        public ViewModelBase CurrentDialogViewModel
        {
            get { return _navigationDialogController.CurrentViewModel; }
        }

        public ObservableCollection<AuditQueueContainerViewModel> AuditQueueContainers
        {
            get => _auditQueueContainers;
            set
            {
                _auditQueueContainers = value;
                OnPropertyChanged(nameof(AuditQueueContainers));
            }
        }

        /// <summary>
        /// The setter first notifies, then raises the selection event, then notifies
        /// SelectedQueueName last. That name is computed from _selectedItem, so it must be
        /// refreshed after the new value is stored.
        /// </summary>
        public object SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
                SelectedTreeViewItemChanged?.Invoke(_selectedItem);
                OnPropertyChanged(nameof(SelectedQueueName));
            }
        }

        /// <summary>
        /// Read from application settings on every get. SelectExportFolder raises the change
        /// notification after it saves a new path.
        /// </summary>
        public string ExportFolderPath => Settings.Default.MessageExportImportDefaultPath;

        /// <summary>
        /// Has no backing field, so the view only learns of changes through the manual notification
        /// in the SelectedItem setter.
        /// </summary>
        public string SelectedQueueName => GetSelectedQueueName();

        public bool IsEnabledImportButton
        {
            get => _isEnabledImportButton;
            set
            {
                _isEnabledImportButton = value;
                OnPropertyChanged(nameof(IsEnabledImportButton));
            }
        }

        public bool IsEnabledMoveButton
        {
            get => _isEnabledMoveButton;
            set
            {
                _isEnabledMoveButton = value;
                OnPropertyChanged(nameof(IsEnabledMoveButton));
            }
        }

        public bool IsEnabledExportButton
        {
            get => _isEnabledExportButton;
            set
            {
                _isEnabledExportButton = value;
                OnPropertyChanged(nameof(IsEnabledExportButton));
            }
        }

        public bool IsVisibleModalDialog
        {
            get => _isVisibleModalDialog;
            set
            {
                _isVisibleModalDialog = value;
                OnPropertyChanged(nameof(IsVisibleModalDialog));
            }
        }

        /// <summary>
        /// Turning the limit off also resets MessageCountToExport to null. That raises its own
        /// notification before ExportLimited's.
        /// </summary>
        public bool ExportLimited
        {
            get => _exportLimited;
            set
            {
                _exportLimited = value;
                if (!value)
                {
                    MessageCountToExport = null;
                }
                OnPropertyChanged(nameof(ExportLimited));
            }
        }

        public int? MessageCountToExport
        {
            get => _messageCountToExport;
            set
            {
                _messageCountToExport = value;
                OnPropertyChanged(nameof(MessageCountToExport));
            }
        }

        #endregion
        #region Declare Commands
        /// <summary>
        /// Each command is built lazily on its first get and then cached. Every canExecute returns
        /// true, so the commands never disable themselves; the IsEnabled* properties are the only
        /// enablement state kept here.
        /// </summary>
        private RelayCommand _importAuditMessageCommand;
        public RelayCommand ImportAuditMessageCommand
        {
            get
            {
                return _importAuditMessageCommand ?? (_importAuditMessageCommand = new RelayCommand(param =>
                {
                    ImportAuditMessage();
                }, canExecute => true));
            }
        }

        private RelayCommand _exportToFileCommand;
        public RelayCommand ExportToFileCommand
        {
            get
            {
                return _exportToFileCommand ?? (_exportToFileCommand = new RelayCommand(param =>
                {
                    ExportToFile();
                }, canExecute => true));
            }
        }

        private RelayCommand _applicationExitCommand;
        public RelayCommand ApplicationExitCommand
        {
            get
            {
                return _applicationExitCommand ?? (_applicationExitCommand = new RelayCommand(param =>
                {
                    ApplicationExit();
                }, canExecute => true));
            }
        }

        private RelayCommand _selectExportFolderCommand;
        public RelayCommand SelectExportFolderCommand
        {
            get
            {
                return _selectExportFolderCommand ?? (_selectExportFolderCommand = new RelayCommand(param =>
                {
                    SelectExportFolder();
                }, canExecute => true));
            }
        }

        private RelayCommand _moveMessageCommand;
        public RelayCommand MoveMessageCommand
        {
            get
            {
                return _moveMessageCommand ?? (_moveMessageCommand = new RelayCommand(param =>
                {
                    MoveMessage();
                }, canExecute => true));
            }
        }

        /// <summary>
        /// Refresh uses the fire-and-forget LoadMessageQueues, which shows and hides its own busy
        /// indicator.
        /// </summary>
        private RelayCommand _refreshCommand;
        public RelayCommand RefreshCommand
        {
            get
            {
                return _refreshCommand ?? (_refreshCommand = new RelayCommand(param =>
                {
                    LoadMessageQueues();
                }, canExecute => true));
            }
        }
        #endregion

        /// <summary>
        /// Handlers are attached before LoadMessageQueues starts, so changes made by the load or
        /// later selections are reported. The version check runs on the thread pool and is not
        /// awaited, so construction does not wait for it.
        /// </summary>
        public HomeViewModel()
        {
            _auditMessagingService = BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingService>();
            _auditFileService = BootStrapper.BootStrapper.Container.Resolve<IAuditFileService>();
            _subPageNavigationController = BootStrapper.BootStrapper.Container.Resolve<INavigationController>();
            _navigationDialogController = BootStrapper.BootStrapper.Container.Resolve<INavigationController>();

            _navigationDialogController.CurrentViewModelChanged += OnCurrentDialogViewModelChanged;
            _subPageNavigationController.CurrentViewModelChanged += OnCurrentSubPageViewModelChanged;
            this.SelectedTreeViewItemChanged += HomeViewModel_SelectedTreeViewItemChanged;
            LoadMessageQueues();
            Task.Run(() => CheckForNewVersion());
        }

        /// <summary>
        /// Asks the upgrade service for packages newer than the entry assembly's version and takes
        /// the first one. It opens that package's manifest from its source path and clears the
        /// local upgrade-cache folder. If the user agrees and an upgrade is available, it kills
        /// every other process with this process's name, then kills itself.
        /// </summary>
        private void CheckForNewVersion()
        {
            var autoUpgrade = new AutoUpgrade(GlobalSettings.AutoUpgradeTransport);
            var entryAssemblyFileName = Assembly.GetEntryAssembly().GetName().Name;
            var descriptionAttribute = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)
                .FirstOrDefault() as AssemblyDescriptionAttribute;
            var description = descriptionAttribute.Description;
            var currentVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
            var list = new List<ComponentVersionInfo>();

            try
            {
                // If the query fails, the error is logged and the check ends without telling the
                // user.
                var packages = autoUpgrade.GetAvailableVersions(GlobalSettings.AutoUpgradeUri, entryAssemblyFileName, currentVersion, true);
                list.AddRange(packages);
            }
            catch (Exception err)
            {
                Logger.Error(err.ToString());
                return;
            }

            var newAppPackage = list.FirstOrDefault();

            // An empty package list means there is nothing to offer, so the check stops before
            // touching the manifest or the cache.
            if (newAppPackage == null) { return; }

            var sourcePath = newAppPackage.SourcePath;

            autoUpgrade.OpenManifest(Path.Combine(sourcePath, newAppPackage.ComponentName + ".manifest"));

            // The cache folder under the application's base directory is deleted recursively
            // before the prompt. A failed delete is only logged, and the prompt still follows.
            var tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "upgrade-cache");
            if (Directory.Exists(tempPath))
            {
                try
                {
                    _auditFileService.DeleteDirectory(tempPath, true);

                }
                catch (Exception err)
                {
                    Logger.Error(err.ToString());
                }
            }

            // Because && short-circuits, IsUpgradeAvailable is only called after the user answers
            // Yes.
            if (DialogServices.ShowMessageBox($"A new version of {description} is available, do you want to install it now ?", "GalraNo", NgMessageBoxButtons.YesNo, NgIconType.Question) == NgMessageBoxResult.Yes
                && autoUpgrade.IsUpgradeAvailable(true))
            {
                var currentProcess = Process.GetCurrentProcess();
                // Process names are compared without regard to case. The current process is
                // skipped by Id so it can be killed last, after the loop has finished with the
                // others.
                var procList = Process.GetProcesses().Where(p => p.ProcessName.Equals(currentProcess.ProcessName, StringComparison.OrdinalIgnoreCase));
                foreach (var proc in procList)
                {
                    if (proc.Id != currentProcess.Id)
                    {
                        // Refresh updates the cached process state, so HasExited reflects whether
                        // that instance ended since it was listed.
                        proc.Refresh();

                        if (!proc.HasExited)
                        {
                            proc.Kill();
                        }
                    }
                }

                currentProcess.Kill();
            }
        }

        private void OnCurrentSubPageViewModelChanged()
        {
            OnPropertyChanged(nameof(CurrentSubPageViewModel));
        }

        /// <summary>
        /// The CurrentDialogViewModel notification is raised whether a dialog opened or closed. The
        /// overlay is hidden only when the slot becomes null.
        /// </summary>
        private void OnCurrentDialogViewModelChanged()
        {
            if (CurrentDialogViewModel == null)
            {
                IsVisibleModalDialog = false;

                //Check the message move operation completed
                //If so reload the queues otherwise the queue counts are not updated
                if (_navigationDialogController.PreviousViewModel is MoveAuditLogMessageViewModel previousViewModel)
                {
                    if (previousViewModel.IsMessagesMoved)
                    {
                        LoadMessageQueues();
                    }
                }
            }
            OnPropertyChanged(nameof(CurrentDialogViewModel));
        }

        /// <summary>
        /// A container node turns off all three buttons; a private container is wrapped in a new
        /// AuditPrivateQueueContainerViewModel each time it is selected. A queue node enables
        /// import only for private queues and export only when MessageCount &gt; 0. Move needs
        /// both; for example, an empty private queue gives import on, export off, move off. Any
        /// other node type leaves the view unchanged.
        /// </summary>
        private void HomeViewModel_SelectedTreeViewItemChanged(object selectedItem)
        {
            switch (selectedItem)
            {
                case AuditQueueContainerViewModel containerModel:
                    IsEnabledMoveButton = false;
                    IsEnabledImportButton = false;
                    IsEnabledExportButton = false;

                    if (containerModel.ContainerType == QueueContainerType.PrivateQueue)
                    {
                        _subPageNavigationController.CurrentViewModel = new AuditPrivateQueueContainerViewModel(containerModel.AuditQueues);
                    }
                    else
                    {
                        _subPageNavigationController.CurrentViewModel = containerModel;
                    }
                    break;
                case AuditQueueViewModel queueModel:
                    _subPageNavigationController.CurrentViewModel = queueModel;
                    IsEnabledImportButton = queueModel.ContainerType == QueueContainerType.PrivateQueue;
                    IsEnabledExportButton = queueModel.MessageCount > 0;
                    IsEnabledMoveButton = IsEnabledImportButton && IsEnabledExportButton;
                    break;
                case AuditMessageViewModel messageModel:
                    _subPageNavigationController.CurrentViewModel = messageModel;
                    // The first page is requested only when it is neither loaded nor loading,
                    // which avoids starting a second load when a node is reselected. The returned
                    // task is not awaited.
                    if(!messageModel.IsPageLoaded && !messageModel.IsLoading)
                    {
                        messageModel.LoadPageAsync(1);
                    }
                    messageModel.SelectFirstMessageIfNone();
                    IsEnabledImportButton = messageModel.ParentQueue.ContainerType == QueueContainerType.PrivateQueue;
                    IsEnabledExportButton = messageModel.AvailableMessageCount > 0;
                    IsEnabledMoveButton = IsEnabledImportButton && IsEnabledExportButton;
                    break;
                default:
                    break;
            }
        }

        #region Export and Import
        /// <summary>
        /// Resolves the messages node and the count, confirms that the messages will be deleted,
        /// asks for a file name, and then exports under a busy indicator with progress. The queues
        /// are reloaded whether the export succeeds or fails.
        /// </summary>
        private async void ExportToFile()
        {
            var selectedNode = GetSelectedMessageNode();
            // A null node means a container or nothing is selected, since only queue and message
            // nodes resolve to a messages node.
            if (selectedNode == null)
            {
                DialogServices.ShowMessageBox(
                    $"There are no messages to export from the selected queue.",
                    "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Information);
                return;
            }

            if (!TryResolveExportCount(selectedNode, out var messageCountToExport))
                return;

            // If the count equals the available total the prompt says "all". For example, with 50
            // available: no limit gives 50, shown as "all"; a limit of 20 gives "20". A confirmed
            // over-limit request also stays at 50, so it shows as "all".
            var messageCountForMessage = messageCountToExport == selectedNode.AvailableMessageCount
                ? "all"
                : messageCountToExport.ToString();

            var message = $"Export {messageCountForMessage} message(s)? These messages will be deleted after export.\n\nDo you want to proceed?";

            if(DialogServices.ShowMessageBox(
                message,
                "GalraNo", NgMessageBoxButtons.YesNo, NgIconType.Question) == NgMessageBoxResult.Yes)
            {
                var parentQueue = GetSelectedParentQueue();
                if (parentQueue == null) { return; }

                // The dialog opens in the saved export folder, with a file name suggested by the
                // file service from the queue name.
                var fileName = DialogServices.SaveFileDialog(
                    ExportFolderPath, "GalraNo", defaultFilters, _auditFileService.GetMessageFileName(parentQueue.QueueName));

                // A cancelled save dialog returns an empty name, and the method leaves before any
                // busy indicator is shown.
                if (string.IsNullOrEmpty(fileName)) { return; }

                bool succeeded = false;

                try
                {
                    ShowBusyProgress("Exporting messages...");
                    ProgressText = "Exporting messages...";
                    // The progress total is the resolved count, which may be smaller than the
                    // queue's available messages.
                    StartTransferProgress("exported", messageCountToExport, "messages");
                    await _auditFileService.ExportToFile(
                        fileName,
                        parentQueue,
                        GlobalSettings.MaxMessagesPerFile,
                        messageCountToExport,
                        CreateTransferProgress());

                    // succeeded is set only after the awaited export finishes. Clearing
                    // ExportLimited makes the next export start unlimited.
                    succeeded = true;
                    ExportLimited = false;
                    MessageCountToExport = null;
                }
                catch (Exception err)
                {
                    Logger.Error(err.ToString());
                    DialogServices.ShowMessageBox(
                        $"An error occurred while exporting the message(s) from the selected queue.\nPlease contact Technical Support.",
                        "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                }
                finally
                {
                    // Runs on both success and failure, so queue counts reflect whatever was
                    // removed. The completion text is shown only on success; an empty string is
                    // passed otherwise.
                    await RefreshQueuesWithinBusyProgress();
                    HideBusyProgress(succeeded ? "Export completed successfully." : string.Empty);
                }
            }
        }

        /// <summary>
        /// Starts from every available message and returns true at once when no limit is set. A
        /// limit that is null or below 1 shows an error and returns false. A limit up to the
        /// available count is used as given. A larger limit asks to export everything instead; for
        /// example, 30 available and a limit of 50 prompts "Export all 30", and Yes keeps 30 while
        /// No cancels.
        /// </summary>
        private bool TryResolveExportCount(AuditMessageViewModel selectedNode, out int messageCountToExport)
        {
            messageCountToExport = selectedNode.AvailableMessageCount;

            if (!ExportLimited)
                return true;

            if (!MessageCountToExport.HasValue || MessageCountToExport.Value < 1)
            {
                DialogServices.ShowMessageBox(
                    "Please enter a valid message count (must be a number greater than or equal to 1).",
                    "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                return false;
            }

            if (MessageCountToExport.Value <= selectedNode.AvailableMessageCount)
            {
                messageCountToExport = MessageCountToExport.Value;
                return true;
            }

            var confirmAll = $"The count exceeds the number of available messages in the queue.\n\nQueue has {selectedNode.AvailableMessageCount} message(s). Export all {selectedNode.AvailableMessageCount} message(s)?";

            return DialogServices.ShowMessageBox(
                confirmAll,
                "GalraNo", NgMessageBoxButtons.YesNo, NgIconType.Question) == NgMessageBoxResult.Yes;
        }

        /// <summary>
        /// Lets export work whether a queue or its messages node is selected. Containers and an
        /// empty selection give null.
        /// </summary>
        private AuditMessageViewModel GetSelectedMessageNode()
        {
            // If Queue node is selected, use its default Messages node
            switch (_selectedItem)
            {
                case AuditQueueViewModel queueNode:
                    return queueNode.DefaultMessagesNode;
                case AuditMessageViewModel messageNode:
                    return messageNode;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolves the same selection to its queue, so the export targets the queue that owns the
        /// selected messages node.
        /// </summary>
        private AuditQueueViewModel GetSelectedParentQueue()
        {
            switch (_selectedItem)
            {
                case AuditQueueViewModel queueNode:
                    return queueNode;
                case AuditMessageViewModel messageNode:
                    return messageNode.ParentQueue;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Warns about duplicates, lets the user pick a master file, and validates it with
        /// progress. Each known failure result gets its own message and stops the import. It then
        /// imports each data file not yet marked as imported into the selected queue and rewrites
        /// the master file after every entry, so a later run skips files already finished.
        /// </summary>
        private async void ImportAuditMessage()
        {
            // Show warning about duplicate messages
            DialogServices.ShowMessageBox(
                "Importing the same file again may result in duplicate messages in the Failed queue.\nPlease ensure the file has not been processed previously.",
                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Warning);
            // Only allow importing master txt files.
            var filePath = DialogServices.OpenFileDialog(ExportFolderPath, defaultFilters);

            // A cancelled open dialog returns an empty path, and the method leaves before any busy
            // indicator is shown.
            if (string.IsNullOrEmpty(filePath)) { return; }

            bool importStarted = false;
            bool succeeded = false;

            try
            {
                ShowBusyProgress("Validating master file...");
                // Validation starts with a total of 0 data files.
                StartTransferProgress("validated", 0, "data files");
                var validationResponse = await _auditFileService.ValidateAuditMessageFile(filePath, CreateTransferProgress());

                // An invalid result that matches no case reaches the default branch and falls
                // through to the import, the same as a valid file.
                if (!validationResponse.IsValid)
                {
                    // The busy indicator is hidden before any error box. importStarted is still
                    // false here, so the finally block only hides it again and skips the queue
                    // refresh.
                    HideBusyProgress();
                    switch (validationResponse.ValidationResult)
                    {
                        case FileValidationResult.AlreadyImported:
                            DialogServices.ShowMessageBox(
                                "The selected file has already been imported and cannot be imported again.",
                                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                            return;
                        case FileValidationResult.InvalidFileExtension:
                            DialogServices.ShowMessageBox(
                                "The selected file is not valid and cannot be imported.",
                                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                            return;
                        case FileValidationResult.Empty:
                            DialogServices.ShowMessageBox(
                                "The selected file is not valid and cannot be imported.",
                                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                            return;
                        case FileValidationResult.UnableToRead:
                            DialogServices.ShowMessageBox(
                                "The file could not be decrypted. This usually means the export and import are running on different machines or user accounts.\n\nRecommendations:\n• Ensure both the export and import machines are in the same domain\n• Check that Windows Security settings are consistent between machines\n• Re-export from the target machine if possible\n• If exporting from a different user account, ensure that user account has the same security context",
                                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                            return;
                        case FileValidationResult.MissingDataFile:
                            DialogServices.ShowMessageBox(
                                "One or more data files referenced by the selected file are missing.\nPlease ensure the entire export folder (the .txt file and its accompanying sub-folder) was transferred together.",
                                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                            return;
                        case FileValidationResult.IntegrityCheckFailed:
                            DialogServices.ShowMessageBox(
                                "The file's content hash does not match what was recorded at export time.\n\nThis usually means the file was corrupted or altered during transfer.\n\nRecommendations:\n• Re-export from the source system\n• Use secure transfer (SFTP, encrypted USB) instead of email\n• Disable real-time antivirus scanning during file transfer",
                                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                            return;
                        case FileValidationResult.SchemaVersionMismatch:
                            DialogServices.ShowMessageBox(
                                "The selected file was exported by a newer version of this tool.\n\nAction: Please update this application to the latest version before importing this file.",
                                "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
                            return;
                        default:
                            break;
                    }
                }

                // From this point the finally block reloads the queues whether the import succeeds
                // or fails.
                importStarted = true;
                ShowBusyProgress("Importing messages...");
                var masterFile = await _auditFileService.LoadMasterFile(filePath);
                // filesToImport is used only for counts and totals. The loop walks the full
                // masterFile so the file can be saved after every entry.
                var filesToImport = masterFile.Where(f => !f.HasImported).ToList();
                int totalToImport = filesToImport.Sum(f => f.MessageCount);
                int importedCount = 0;
                int fileNumber = 0;
                IProgress<TransferProgress> progress = CreateTransferProgress();
                StartTransferProgress("imported", totalToImport, "messages");

                foreach (var file in masterFile)
                {
                    if (!file.HasImported)
                    {
                        fileNumber++;
                        progress.Report(new TransferProgress(
                            importedCount, totalToImport, $"Reading file {fileNumber} of {filesToImport.Count}..."));
                        var messagesFromFile = await _auditFileService.ImportDataFile(filePath, file.FileName);
                        // Corrects the total by the gap between messages actually read and the
                        // count recorded for the file. For example, a total of 100 with a file
                        // recorded as 40 but read as 42 becomes 102.
                        totalToImport += messagesFromFile.Count - file.MessageCount;
                        progress.Report(new TransferProgress(
                            importedCount, totalToImport, $"Importing messages (file {fileNumber} of {filesToImport.Count})..."));
                        // SelectedQueueName is read from the current selection on every iteration.
                        // The progress passed in carries the running imported count and total.
                        await _auditMessagingService.ImportMessagesToQueue(
                            messagesFromFile,
                            SelectedQueueName,
                            Path.GetFileName(filePath),
                            progress.ForCount(importedCount, totalToImport));
                        importedCount += messagesFromFile.Count;
                        // An entry is marked only after its messages were sent to the queue. If an
                        // exception occurs, the current file stays unmarked, while files before it
                        // are already saved as imported.
                        file.HasImported = true;
                    }

                    await _auditFileService.SaveMasterFile(filePath, masterFile);
                }

                succeeded = true;
            }
            catch (Exception err)
            {
                Logger.Error(err.ToString());
                DialogServices.ShowMessageBox(
                    "An error occurred while importing message(s) from the selected file.\nPlease contact Technical Support.",
                    "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
            }
            finally
            {
                // Only an import that got past validation refreshes the queues. Validation
                // failures and validation errors just hide the indicator.
                if (importStarted)
                {
                    await RefreshQueuesWithinBusyProgress();
                    HideBusyProgress(succeeded ? "The message(s) were imported successfully." : string.Empty);
                }
                else
                {
                    HideBusyProgress();
                }
            }
        }

        /// <summary>
        /// Each call creates a new progress object that forwards every report to
        /// UpdateTransferProgress.
        /// </summary>
        private IProgress<TransferProgress> CreateTransferProgress()
        {
            return new DispatcherProgress(progress => UpdateTransferProgress(progress));
        }

        /// <summary>
        /// Clears the transfer progress and changes the text while the busy indicator stays
        /// visible. Callers hide it afterwards.
        /// </summary>
        private async Task RefreshQueuesWithinBusyProgress()
        {
            ResetTransferProgress();
            ProgressText = "Refreshing queues...";
            await LoadMessageQueuesAsync();
        }

        private void ApplicationExit()
        {
            // An exit request while a job is in progress is ignored, with no message.
            if (!IsJobInProgress)
            {
                Application.Current.Shutdown();
            }
        }

        private void SelectExportFolder()
        {
            // Browsing starts at the desktop. A cancelled browse returns an empty path and leaves
            // the saved setting unchanged.
            var filePath = DialogServices.FolderBrowserDialog(Environment.SpecialFolder.Desktop, true, "Select an export folder.");
            if (!string.IsNullOrEmpty(filePath))
            {
                Settings.Default.MessageExportImportDefaultPath = filePath;
                Settings.Default.Save();
                OnPropertyChanged(nameof(ExportFolderPath));
            }
        }

        /// <summary>
        /// The dialog receives the dialog controller, the current queue name and this view model.
        /// When it closes, OnCurrentDialogViewModelChanged reloads the queues if messages were
        /// moved.
        /// </summary>
        private void MoveMessage()
        {
            _navigationDialogController.CurrentViewModel =
                new MoveAuditLogMessageViewModel(_navigationDialogController, SelectedQueueName, this);
            IsVisibleModalDialog = true;
        }
        #endregion

        /// <summary>
        /// Wraps the load in its own busy indicator. LoadMessageQueuesAsync catches its own errors,
        /// so the finally block mainly guarantees the indicator is hidden.
        /// </summary>
        private async void LoadMessageQueues()
        {
            ShowBusyProgress("Loading audit queues...");
            try
            {
                await LoadMessageQueuesAsync();
            }
            finally
            {
                HideBusyProgress();
            }
        }

        /// <summary>
        /// Builds a new collection with the outgoing container first and the private container
        /// second. It raises the change notification only after both are filled, so the view gets
        /// the whole tree at once. If a step throws, the error is logged and reported, and no
        /// notification is raised.
        /// </summary>
        private async Task LoadMessageQueuesAsync()
        {
            try
            {

                _auditQueueContainers = new ObservableCollection<AuditQueueContainerViewModel>();
                var outgoingQueueContainer = new AuditQueueContainerViewModel
                {
                    ContainerName = "Outgoing Queues",
                    ContainerType = QueueContainerType.OutgoingQueue
                };
                var outgoingQueues = await GetAuditOutgoingQueues();
                foreach (var queue in outgoingQueues)
                {
                    outgoingQueueContainer.AuditQueues.Add(queue);
                }
                _auditQueueContainers.Add(outgoingQueueContainer);

                var privateQueueContainer = new AuditQueueContainerViewModel
                {
                    ContainerName = "Private Queues",
                    ContainerType = QueueContainerType.PrivateQueue
                };

                var privateQueues = await GetAuditPrivateQueues();
                foreach (var privateQueue in privateQueues)
                {
                    privateQueueContainer.AuditQueues.Add(privateQueue);
                }

                _auditQueueContainers.Add(privateQueueContainer);
                OnPropertyChanged(nameof(AuditQueueContainers));
            }
            catch (Exception err)
            {
                Logger.Error(err.ToString());
                DialogServices.ShowMessageBox(
                        $"An error occurred while loading audit message(s) from MSMQ.\nPlease contact Technical Support.",
                        "GalraNo", NgMessageBoxButtons.Ok, NgIconType.Error);
            }
        }

        /// <summary>
        /// Containers and an empty selection both give "None". Import and move pass this value as
        /// the queue name.
        /// </summary>
        private string GetSelectedQueueName()
        {
            switch (_selectedItem)
            {
                case AuditQueueViewModel queueNode:
                    return queueNode.QueueName;
                case AuditMessageViewModel messageNode:
                    return messageNode.ParentQueue.QueueName;
                case AuditQueueContainerViewModel containerNode:
                    return "None";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Thin wrapper that awaits the messaging service's list of outgoing queues.
        /// </summary>
        private async Task<List<AuditQueueViewModel>> GetAuditOutgoingQueues()
        {
            return await _auditMessagingService.GetAuditOutgoingQueues();
        }

        /// <summary>
        /// Thin wrapper that awaits the messaging service's list of private queues.
        /// </summary>
        private async Task<List<AuditQueueViewModel>> GetAuditPrivateQueues()
        {
            return await _auditMessagingService.GetAuditPrivateQueues();
        }
    }
}
