/*
 * View models for a tree that browses audit messages held in outgoing and private queues. Each
 * AuditQueueViewModel creates one AuditMessageViewModel node that points back to it. That node
 * pages through the queue's messages through the messaging service, and keeps up to ten fetched
 * pages in a most-recently-used cache. Each page load replaces Messages and selects the first row.
 * Selecting a row starts a background fetch of that message's audit detail, which is copied into
 * the node's own JSON-tagged properties. Request ids let only the newest page fetch update the
 * view, the chosen page size is saved in user settings, and PageNumberItem builds the numbered
 * page buttons with ellipses.
 */
using Newtonsoft.Json;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.Properties;
using GalraNo.Core.Logging;
using GalraNo.Contract.Audit.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Unity;
using System.Text;
using GalraNo.AuditMessageRecovery.Models;

namespace GalraNo.AuditMessageRecovery.ViewModels
{
    /// <summary>
    /// Serves both as the paging node under a queue and as the type of the rows in that node's
    /// Messages list. Rows come back from the service, and only their MessageId and LookupId are
    /// read here, to fetch detail. The node holds the pagination state and shows the selected row's
    /// detail.
    /// </summary>
    public class AuditMessageViewModel : TreeViewItemViewModelBase
    {
        /// <summary>
        /// Rows of the page on display. ShowPage and ResetPagination replace the list as a whole.
        /// The same list object may also be held in _pageCache, so it is not changed in place.
        /// </summary>
        private List<AuditMessageViewModel> _messages;
        private IAuditMessagingService _auditMessagingService;
        /// <summary>
        /// Upper bound on _pageCache. AddPageToCache drops the least recently used page once more
        /// than this many are held.
        /// </summary>
        private const int MaxCachedPages = 10;
        private int _currentPage = 1;
        private int _totalPages = 1;
        private int _totalMessageCount = 0;
        /// <summary>
        /// Filled by the constructor from settings and kept above zero, since both
        /// LoadPageSizeFromSettings and the CurrentPageSize setter refuse non-positive values.
        /// </summary>
        private int _currentPageSize;
        private bool _isLoading = false;
        /// <summary>
        /// Stays false until a fetch from the service succeeds. It decides whether
        /// AvailableMessageCount uses the queue's own count or the service's total.
        /// </summary>
        private bool _isPageLoaded;
        /// <summary>
        /// Cached pages keyed by page number. Every key is also in _pageCacheOrder, most recent
        /// first, and the two are always added to, touched, evicted and cleared together.
        /// </summary>
        private readonly Dictionary<int, List<AuditMessageViewModel>> _pageCache = new Dictionary<int, List<AuditMessageViewModel>>();
        private readonly LinkedList<int> _pageCacheOrder = new LinkedList<int>();
        /// <summary>
        /// Raised once per LoadPageAsync call that has a queue. A fetch compares the id it captured
        /// with the current value to learn whether a newer request has started since.
        /// </summary>
        private int _loadRequestId;
        /// <summary>
        /// Created on the first read of PageNumbers. Until then UpdatePageNumbers returns without
        /// doing anything.
        /// </summary>
        private ObservableCollection<PageNumberItem> _pageNumbers;
        private RelayCommand _nextPageCommand;
        private RelayCommand _previousPageCommand;
        private RelayCommand _goToPageCommand;

        /// <summary>
        /// Reads the page size here so that it is valid before the first page request.
        /// </summary>
        public AuditMessageViewModel()
        {
            LoadPageSizeFromSettings();
        }

        private IAuditMessagingService AuditMessagingService
        {
            get
            {
                // The service is resolved from the container on first use and kept for the life of
                // this instance.
                return _auditMessagingService ?? (_auditMessagingService = BootStrapper.BootStrapper.Container.Resolve<IAuditMessagingService>());
            }
        }

        public List<AuditMessageViewModel> Messages
        {
            get
            {
                return _messages ?? (_messages = new List<AuditMessageViewModel>());
            }
        }

        /// <summary>
        /// Before any page has loaded, this uses the parent queue's MessageCount, or the row count
        /// when there is no parent. After that it uses the total the service reported. For example,
        /// a queue reporting 1200 with no page fetched yet gives 1200.
        /// </summary>
        public int AvailableMessageCount
        {
            get
            {
                if (!_isPageLoaded)
                {
                    return ParentQueue?.MessageCount ?? Messages.Count;
                }

                return TotalMessageCount;
            }
        }

        public string MessageCount { get { return $"({AvailableMessageCount})"; } }

        public bool IsPageLoaded
        {
            get { return _isPageLoaded; }
        }

        /// <summary>
        /// Current page number (1-based)
        /// </summary>
        public int CurrentPage
        {
            get { return _currentPage; }
            // Does no range check and raises only CurrentPage. The paging code writes _currentPage
            // directly and raises every dependent property through RaisePaginationChanged.
            set
            {
                _currentPage = value;
                OnPropertyChanged("CurrentPage");
            }
        }

        /// <summary>
        /// Total number of pages available
        /// </summary>
        public int TotalPages
        {
            get { return _totalPages; }
            set
            {
                _totalPages = value;
                OnPropertyChanged("TotalPages");
            }
        }

        /// <summary>
        /// Total number of messages in the queue
        /// </summary>
        public int TotalMessageCount
        {
            get { return _totalMessageCount; }
            set
            {
                _totalMessageCount = value;
                OnPropertyChanged("TotalMessageCount");
            }
        }

        /// <summary>
        /// Indicates if there is a page before the current one
        /// </summary>
        public bool HasPreviousPage
        {
            get { return CurrentPage > 1; }
        }

        public bool HasNextPage
        {
            get { return CurrentPage < TotalPages; }
        }

        /// <summary>
        /// Indicates if pagination is currently loading
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            // Also asks WPF to re-check the CanExecute of every command, because the paging
            // commands are disabled while a load is running.
            set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Number of messages per page (user-configurable, persisted)
        /// </summary>
        public int CurrentPageSize
        {
            get { return _currentPageSize; }
            // Ignores unchanged values and values of zero or less. A real change is saved, drops
            // every cached page because those were cut at the old size, and restarts at page 1.
            // The load is started without being awaited, so the setter returns before the fetch
            // ends.
            set
            {
                if (_currentPageSize != value && value > 0)
                {
                    _currentPageSize = value;
                    SavePageSizeToSettings();
                    OnPropertyChanged("CurrentPageSize");

                    // Changing page size invalidates all cached pages.
                    ClearPageCache();

                    // If already displaying a queue, reload from page 1.
                    if (ParentQueue != null)
                    {
                        LoadPageAsync(1);
                    }
                }
            }
        }

        public List<int> PageSizeOptions
        {
            // Builds a new list on each read.
            get { return new List<int> { 100, 200, 500, 1000, 5000, 10000 }; }
        }

        /// <summary>
        /// Collection of page numbers and ellipsis for pagination UI
        /// </summary>
        public ObservableCollection<PageNumberItem> PageNumbers
        {
            // The first read creates the collection and fills it from the current state. After
            // that, RaisePaginationChanged keeps it up to date.
            get
            {
                if (_pageNumbers == null)
                {
                    _pageNumbers = new ObservableCollection<PageNumberItem>();
                    UpdatePageNumbers();
                }

                return _pageNumbers;
            }
        }

        /// <summary>
        /// Text displayed in PaginationControl showing range and total of displayed messages
        /// </summary>
        public string PaginationInfo
        {
            // Worked example: page 3, page size 500 and a total of 1200 give start (2×500)+1 =
            // 1001 and end min(1500, 1200) = 1200. The text is "Showing 1001-1200 of 1200  (Page 3
            // of 3)".
            get
            {
                if (TotalMessageCount == 0)
                {
                    return "No messages";
                }

                int start = ((CurrentPage - 1) * _currentPageSize) + 1;
                int end = Math.Min(CurrentPage * _currentPageSize, TotalMessageCount);
                return $"Showing {start}-{end} of {TotalMessageCount}  (Page {CurrentPage} of {TotalPages})";
            }
        }

        public RelayCommand NextPageCommand
        {
            get
            {
                // Disabled on the last page and while a load is running.
                return _nextPageCommand ?? (_nextPageCommand = new RelayCommand(
                    param => NextPage(),
                    param => HasNextPage && !IsLoading));
            }
        }

        public RelayCommand PreviousPageCommand
        {
            get
            {
                return _previousPageCommand ?? (_previousPageCommand = new RelayCommand(
                    param => PreviousPage(),
                    param => HasPreviousPage && !IsLoading));
            }
        }

        public RelayCommand GoToPageCommand
        {
            get
            {
                // The parameter may be a PageNumberItem from the page buttons or any value that
                // Convert.ToInt32 accepts. GoToPage does the range check.
                return _goToPageCommand ?? (_goToPageCommand = new RelayCommand(
                    param => GoToPage(param),
                    param => !IsLoading));
            }
        }

        public string MessageBody { get; set; }

        public int BodyType { get; set; }

        public string Label { get; set; }

        public long Size { get; set; }

        public string MessageId { get; set; }

        public long? LookupId { get; set; }

        public string Formatter { get; set; }

        /// <summary>
        /// The queue this node pages through. While it is null, LoadPageAsync does nothing. Its
        /// ContainerType decides whether the outgoing or the private service calls are used.
        /// </summary>
        public AuditQueueViewModel ParentQueue { get; set; }

        private AuditMessageViewModel _selectedMessage;

        private string _eventMessage;
        private string _stationId;
        private string _productDescription;
        private RelayCommand _copyAuditDetailsCommand;
        private bool _isCopied;

        /// <summary>
        /// The selected message is used to show the message details in the UI
        /// </summary>
        public AuditMessageViewModel SelectedMessage
        {
            get { return _selectedMessage; }

            // There is no equality check, so selecting the same row again fetches its detail
            // again. Setting null clears the detail panel at once, on the calling thread.
            set
            {
                _selectedMessage = value;
                OnPropertyChanged("SelectedMessage");

                // Load the selected message details in the background. We snapshot the
                // selection into a local so the completion check is unambiguous.
                if (_selectedMessage != null)
                {
                    var selected = _selectedMessage;
                    Task.Factory.StartNew(() => LoadMessageDetails(selected));
                }
                else
                {
                    ClearMessageDetails();
                }
            }
        }

        // Audit properties that map to the specified columns
        [JsonProperty]
        public Guid EventId { get; set; }

        [JsonProperty]
        public int Category { get; set; }

        [JsonProperty]
        public int ActionId { get; set; }

        [JsonProperty]
        public ActionType ActionType { get; set; }

        [JsonProperty]
        public DateTime EventTimestamp { get; set; }

        /// <summary>
        /// Trimmed on assignment, and null stays null. The same holds for ProductDescription.
        /// </summary>
        [JsonProperty]
        public string StationId
        {
            get { return _stationId; }
            set { _stationId = value?.Trim(); }
        }

        [JsonProperty]
        public string ProductDescription
        {
            get { return _productDescription; }
            set { _productDescription = value?.Trim(); }
        }

        [JsonProperty]
        public int ProcessId { get; set; }

        [JsonProperty]
        public Guid SiteId { get; set; }

        [JsonProperty]
        public string EnterpriseId { get; set; }

        [JsonProperty]
        public string PracticeId { get; set; }

        [JsonProperty]
        public Guid PersonId { get; set; }

        [JsonProperty]
        public int UserId { get; set; }

        [JsonProperty]
        public Guid LocationId { get; set; }

        [JsonProperty]
        public int TimeZone { get; set; }

        /// <summary>
        /// Unescaped with Scrubber.UnEscapeString and then trimmed. Null stays null.
        /// </summary>
        [JsonProperty]
        public string EventMessage
        {
            get { return _eventMessage; }
            set { _eventMessage = value != null ? Scrubber.UnEscapeString(value).Trim() : null; }
        }

        [JsonProperty]
        public string HashCode { get; set; }

        [JsonProperty]
        public string HashVersion { get; set; }

        /// <summary>
        /// Loads the parsed detail of a single message via the messaging service and
        /// populates the audit-property panel.
        /// </summary>
        private async Task LoadMessageDetails(AuditMessageViewModel message)
        {
            AuditEventLog auditLog;

            try
            {
                // Outgoing queues use the outgoing detail call. Every other container type uses
                // the private one. The message id and lookup id come from the row, not from this
                // node.
                if (ParentQueue.ContainerType == QueueContainerType.OutgoingQueue)
                {
                    auditLog = await AuditMessagingService.GetOutgoingQueueAuditMessageDetail(
                        ParentQueue.QueueName, message.MessageId, message.LookupId);
                }
                else
                {
                    auditLog = await AuditMessagingService.GetPrivateQueueAuditMessageDetail(
                        ParentQueue.QueueName, message.MessageId, message.LookupId);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and treated like a missing detail, so the staleness check
                // below still runs before anything is cleared.
                Logger.Error($"Failed to load the detail of message [{message.MessageId}]: {ex}");
                auditLog = null;
            }

            // Bail out if the user changed selection while this detail was being fetched.
            if (!ReferenceEquals(message, SelectedMessage))
            {
                return;
            }

            // A missing detail for the message that is still selected clears the panel, so values
            // left from the previous message are not shown.
            if (auditLog == null)
            {
                ClearMessageDetails();
                return;
            }

            // Values are written to this node, not to the row. The StationId, ProductDescription
            // and EventMessage setters trim or unescape what they receive.
            EventId = auditLog.EventId;
            Category = (int)auditLog.Category;
            ActionId = auditLog.ActionId;
            ActionType = auditLog.ActionType;
            EventTimestamp = auditLog.EventTimestamp;
            StationId = auditLog.StationId;
            ProductDescription = auditLog.ProductDescription;
            ProcessId = auditLog.ProcessId;
            SiteId = auditLog.SiteId;
            EnterpriseId = auditLog.EnterpriseId;
            PracticeId = auditLog.PracticeId;
            PersonId = auditLog.PersonId;
            UserId = auditLog.UserId;
            LocationId = auditLog.LocationId;
            TimeZone = auditLog.TimeZone;
            EventMessage = auditLog.EventMessage;
            HashCode = auditLog.HashCode;
            HashVersion = auditLog.HashVersion;

            // These are auto-properties that raise nothing themselves, so a notification is sent
            // for each one after all of them have been assigned.
            OnPropertyChanged(nameof(EventId));
            OnPropertyChanged(nameof(Category));
            OnPropertyChanged(nameof(ActionId));
            OnPropertyChanged(nameof(ActionType));
            OnPropertyChanged(nameof(EventTimestamp));
            OnPropertyChanged(nameof(StationId));
            OnPropertyChanged(nameof(ProductDescription));
            OnPropertyChanged(nameof(ProcessId));
            OnPropertyChanged(nameof(SiteId));
            OnPropertyChanged(nameof(EnterpriseId));
            OnPropertyChanged(nameof(PracticeId));
            OnPropertyChanged(nameof(PersonId));
            OnPropertyChanged(nameof(UserId));
            OnPropertyChanged(nameof(LocationId));
            OnPropertyChanged(nameof(TimeZone));
            OnPropertyChanged(nameof(EventMessage));
            OnPropertyChanged(nameof(HashCode));
            OnPropertyChanged(nameof(HashVersion));
        }

        private void ClearMessageDetails()
        {
            // Finds every public, writable instance property marked [JsonProperty]. A new property
            // with that attribute is therefore reset here without any other change. Value types
            // get their default, such as Guid.Empty, 0 or DateTime.MinValue, and reference types
            // get null.
            var jsonProperties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<JsonPropertyAttribute>() != null && p.CanWrite);

            foreach (var p in jsonProperties)
            {
                var type = p.PropertyType;
                object defaultValue = type.IsValueType ? Activator.CreateInstance(type) : null;
                p.SetValue(this, defaultValue);
                OnPropertyChanged(p.Name);
            }
        }

        /// <summary>
        /// Import is offered only for private queues. Export and move also need at least one
        /// message, counted through AvailableMessageCount.
        /// </summary>
        public override bool IsImportMenuVisible => ParentQueue?.ContainerType == QueueContainerType.PrivateQueue;

        public override bool IsExportMenuVisible => AvailableMessageCount > 0;

        public override bool IsMoveMessageMenuVisible
            => ParentQueue?.ContainerType == QueueContainerType.PrivateQueue && AvailableMessageCount > 0;

        /// <summary>
        /// Leaves an existing selection alone and does nothing when the page has no rows.
        /// </summary>
        public void SelectFirstMessageIfNone()
        {
            if (SelectedMessage == null && Messages.Count > 0)
            {
                SelectedMessage = Messages[0];
            }
        }

        /// <summary>
        /// Navigate to next page
        /// </summary>
        public void NextPage()
        {
            // Checks again here because the method can be called without going through the
            // command's CanExecute.
            if (HasNextPage)
            {
                LoadPageAsync(CurrentPage + 1);
            }
        }

        /// <summary>
        /// Navigate to previous page
        /// </summary>
        public void PreviousPage()
        {
            if (HasPreviousPage)
            {
                LoadPageAsync(CurrentPage - 1);
            }
        }

        /// <summary>
        /// Navigate to a specific page
        /// </summary>
        public void GoToPage(object param)
        {
            // Ellipsis items carry -1, which fails the range check below, so clicking one does
            // nothing. Asking for the page already shown does nothing as well. For example, with 8
            // pages and page 3 shown, "5" loads page 5, while 3 or 9 are ignored.
            int pageNumber;
            if (param is PageNumberItem pageItem)
            {
                pageNumber = pageItem.Number;
            }
            else
            {
                pageNumber = Convert.ToInt32(param);
            }

            if (pageNumber >= 1 && pageNumber <= TotalPages && pageNumber != CurrentPage)
            {
                LoadPageAsync(pageNumber);
            }
        }

        /// <summary>
        /// Asynchronously fetches a page of message metadata from the messaging service
        /// and updates the pagination state.
        /// Pass <c>forceReload: true</c> to bypass the page cache, since the queue contents
        /// (and therefore page boundaries) may have changed since the cached snapshot was taken.
        /// </summary>
        public async Task LoadPageAsync(int pageNumber, bool forceReload = false)
        {
            // With no queue, nothing is fetched and no request id is used.
            if (ParentQueue == null)
            {
                return;
            }

            // Tag this request so a slower, earlier fetch can't overwrite results from a
            // newer one when the user navigates pages quickly.
            int requestId = ++_loadRequestId;

            // A cache hit is shown at once. IsLoading is cleared because this request now replaces
            // any fetch still running, whose finally block will see an old id and leave IsLoading
            // alone. Totals keep the values from the last real fetch.
            if (!forceReload && TryGetCachedPage(pageNumber, out var cachedMessages))
            {
                IsLoading = false;
                ShowPage(pageNumber, cachedMessages);
                return;
            }

            IsLoading = true;

            try
            {
                PaginatedMessageViewModels page;

                if (ParentQueue.ContainerType == QueueContainerType.OutgoingQueue)
                {
                    page = await AuditMessagingService.GetOutgoingQueueAuditMessagesPaginated(
                        ParentQueue, pageNumber, _currentPageSize);
                }
                else
                {
                    page = await AuditMessagingService.GetPrivateQueueAuditMessagesPaginated(
                        ParentQueue, pageNumber, _currentPageSize);
                }

                // Queue shrank between requests and we requested a page past the new end
                if (page.Messages.Count == 0 && page.TotalMessageCount > 0 && page.CurrentPage > page.TotalPages)
                {
                    // Only the newest request recovers. It drops the cache because page boundaries
                    // have moved, then reloads the last page. For example, at 500 per page, asking
                    // for page 4 after the queue shrank to 1200 messages returns nothing with
                    // TotalPages 3, so page 3 is loaded.
                    if (requestId == _loadRequestId)
                    {
                        ClearPageCache();
                        await LoadPageAsync(page.TotalPages, forceReload: true);
                    }

                    // The finally block still runs here. By now the nested load has raised
                    // _loadRequestId, so this call leaves IsLoading to the nested one.
                    return;
                }

                // The page is stored under the page number the service reports, not the one
                // requested, and this happens before the staleness check. A fetch that a newer
                // navigation has superseded still fills the cache, even though it is not shown,
                // unless the page size has changed since, as its page was cut at the old size.
                if (page.PageSize == _currentPageSize)
                {
                    AddPageToCache(page.CurrentPage, page.Messages);
                }

                // A newer request has started while this one was running - discard the results
                if (requestId != _loadRequestId)
                {
                    return;
                }

                // Fields are written directly. ShowPage then raises all the dependent
                // notifications at once.
                _isPageLoaded = true;
                _totalMessageCount = page.TotalMessageCount;
                // Kept at 1 or more, so an empty queue has no next page and UpdatePageNumbers
                // shows no buttons.
                _totalPages = Math.Max(1, page.TotalPages);
                ShowPage(page.CurrentPage, page.Messages);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                // Errors from requests that were replaced are only logged, so an outdated failure
                // does not show a dialog over the newer page.
                if (requestId == _loadRequestId)
                {
                    DialogServices.ShowMessageBox("An error occurred while loading audit message(s) from MSMQ.\nPlease contact Technical Support.",
                        "GalraNo",
                        NgMessageBoxButtons.Ok,
                        NgIconType.Error);
                }
            }
            finally
            {
                // Only the newest request clears IsLoading, so an older fetch that ends late
                // cannot hide the loading state of a newer one.
                if (requestId == _loadRequestId)
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Resets pagination state when changing queues
        /// </summary>
        public void ResetPagination()
        {
            // Writes fields directly and raises once at the end. Messages gets a new empty list
            // instead of the old one being cleared. The selection and the detail panel are not
            // changed here.
            _currentPage = 1;
            _totalPages = 1;
            _totalMessageCount = 0;
            _isPageLoaded = false;
            _messages = new List<AuditMessageViewModel>();
            ClearPageCache();
            OnPropertyChanged("Messages");
            RaisePaginationChanged();
        }

        /// <summary>
        /// The list shown may be the same object as the cached one. Selecting the first row starts
        /// its detail fetch, and an empty page selects null, which clears the detail panel.
        /// </summary>
        private void ShowPage(int pageNumber, List<AuditMessageViewModel> messages)
        {
            _currentPage = pageNumber;
            _messages = messages;

            OnPropertyChanged("Messages");
            RaisePaginationChanged();

            // Reset selection/details to the first message of the displayed page
            SelectedMessage = _messages.FirstOrDefault();
        }

        /// <summary>
        /// The getters of these properties are computed from fields that are set directly, so each
        /// must be raised here. The page buttons are rebuilt and the command states are checked
        /// again.
        /// </summary>
        private void RaisePaginationChanged()
        {
            OnPropertyChanged("CurrentPage");
            OnPropertyChanged("TotalPages");
            OnPropertyChanged("TotalMessageCount");
            OnPropertyChanged("HasPreviousPage");
            OnPropertyChanged("HasNextPage");
            OnPropertyChanged("PaginationInfo");
            OnPropertyChanged("MessageCount");
            OnPropertyChanged("AvailableMessageCount");
            OnPropertyChanged("IsExportMenuVisible");
            OnPropertyChanged("IsMoveMessageMenuVisible");
            UpdatePageNumbers();
            CommandManager.InvalidateRequerySuggested();
        }

        private bool TryGetCachedPage(int pageNumber, out List<AuditMessageViewModel> messages)
        {
            // A hit moves the page to the front of the order list, which marks it as most recently
            // used.
            if (_pageCache.TryGetValue(pageNumber, out messages))
            {
                _pageCacheOrder.Remove(pageNumber);
                _pageCacheOrder.AddFirst(pageNumber);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adding a page that is already cached replaces its rows and moves it to the front.
        /// Eviction then removes from the back of the order list. For example, with ten pages
        /// cached, adding an eleventh drops the page used longest ago.
        /// </summary>
        private void AddPageToCache(int pageNumber, List<AuditMessageViewModel> messages)
        {
            if (_pageCache.ContainsKey(pageNumber))
            {
                _pageCacheOrder.Remove(pageNumber);
            }

            _pageCache[pageNumber] = messages;
            _pageCacheOrder.AddFirst(pageNumber);

            while (_pageCacheOrder.Count > MaxCachedPages)
            {
                int evictPage = _pageCacheOrder.Last.Value;
                _pageCache.Remove(evictPage);
                _pageCacheOrder.RemoveLast();
            }
        }

        /// <summary>
        /// Called when the page size changes, when pagination is reset, and when the queue shrinks
        /// below the requested page.
        /// </summary>
        public void ClearPageCache()
        {
            _pageCache.Clear();
            _pageCacheOrder.Clear();
        }

        /// <summary>
        /// Updates the page number collection based on current pagination state
        /// </summary>
        private void UpdatePageNumbers()
        {
            if (_pageNumbers == null)
            {
                return; // Not initialized yet
            }

            _pageNumbers.Clear();

            if (TotalPages <= 1)
            {
                return; // No pagination needed
            }

            int windowStart = Math.Max(1, CurrentPage - 2);
            int windowEnd = Math.Min(TotalPages, CurrentPage + 2);

            // Always show first page
            if (windowStart > 1)
            {
                _pageNumbers.Add(new PageNumberItem(1, CurrentPage));
            }

            // Show ellipsis if there's a gap between page 1 and the window
            if (windowStart > 2)
            {
                _pageNumbers.Add(PageNumberItem.Ellipsis);
            }

            // Add pages in the window
            for (int i = windowStart; i <= windowEnd; i++)
            {
                _pageNumbers.Add(new PageNumberItem(i, CurrentPage));
            }

            // Show ellipsis if there's a gap between the window and last page
            if (windowEnd < TotalPages - 1)
            {
                _pageNumbers.Add(PageNumberItem.Ellipsis);
            }

            // Always show last page
            if (windowEnd < TotalPages)
            {
                _pageNumbers.Add(new PageNumberItem(TotalPages, CurrentPage));
            }
        }

        /// <summary>
        /// Loads page size from user settings or falls back to global settings
        /// </summary>
        private void LoadPageSizeFromSettings()
        {
            try
            {
                // Try to load from user settings first
                if (Settings.Default.UserMessagesPerPage > 0)
                {
                    _currentPageSize = Settings.Default.UserMessagesPerPage;
                }
                else
                {
                    // Fall back to global settings
                    _currentPageSize = Common.GlobalSettings.MessagesPerPage;
                }
            }
            catch
            {
                // If the settings cannot be read, use the default page size
                _currentPageSize = 500;
            }

            // Ensure we have a valid value
            if (_currentPageSize <= 0)
            {
                _currentPageSize = 500;
            }
        }

        /// <summary>
        /// Saves page size to user settings
        /// </summary>
        private void SavePageSizeToSettings()
        {
            // A failed save is only logged. The new size stays in effect for this session.
            try
            {
                Settings.Default.UserMessagesPerPage = _currentPageSize;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to save page size setting: {ex}");
            }
        }

        /// <summary>
        /// Indicates whether the audit details were just copied to the clipboard.
        /// Used to show a transient "Copied" confirmation in the UI.
        /// </summary>
        public bool IsCopied
        {
            // Set by CopyAuditDetailsToClipboard for two seconds after a successful copy.
            get { return _isCopied; }
            set
            {
                _isCopied = value;
                OnPropertyChanged("IsCopied");
            }
        }

        /// <summary>
        /// Command that copies the audit details panel content to the clipboard
        /// </summary>
        public RelayCommand CopyAuditDetailsCommand
        {
            get
            {
                // Always enabled. It copies whatever the detail properties hold, including default
                // values after a clear.
                return _copyAuditDetailsCommand ?? (_copyAuditDetailsCommand = new RelayCommand(
                    param => CopyAuditDetailsToClipboard(),
                    param => true));
            }
        }

        /// <summary>
        /// Builds a tab-separated text representation of the audit details panel
        /// and places it on the clipboard
        /// </summary>
        private async void CopyAuditDetailsToClipboard()
        {
            // Each detail becomes one "Label:\tvalue" line, in the order the panel lists them.
            var details = new StringBuilder();
            details.AppendLine($"Event ID:\t{EventId}");
            details.AppendLine($"Category:\t{Category}");
            details.AppendLine($"Action ID:\t{ActionId}");
            details.AppendLine($"Action Type:\t{ActionType}");
            details.AppendLine($"Event Timestamp:\t{EventTimestamp}");
            details.AppendLine($"Station ID:\t{StationId}");
            details.AppendLine($"Product Description:\t{ProductDescription}");
            details.AppendLine($"Process ID:\t{ProcessId}");
            details.AppendLine($"Site ID:\t{SiteId}");
            details.AppendLine($"Enterprise ID:\t{EnterpriseId}");
            details.AppendLine($"Practice ID:\t{PracticeId}");
            details.AppendLine($"Person ID:\t{PersonId}");
            details.AppendLine($"User ID:\t{UserId}");
            details.AppendLine($"Location ID:\t{LocationId}");
            details.AppendLine($"Time Zone:\t{TimeZone}");
            details.AppendLine($"Event Message:\t{EventMessage}");
            details.AppendLine($"Hash Code:\t{HashCode}");
            details.AppendLine($"Hash Version:\t{HashVersion}");

            try
            {
                Clipboard.SetText(details.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                DialogServices.ShowMessageBox("An error occurred while copying the audit details to the clipboard.\nPlease try again.",
                    "GalraNo",
                    NgMessageBoxButtons.Ok,
                    NgIconType.Error);
                // Returns before IsCopied is set, so a failed copy shows no confirmation.
                return;
            }

            IsCopied = true;
            await Task.Delay(2000);
            IsCopied = false;
        }
    }

    /// <summary>
    /// Represents a page number or ellipsis item for pagination UI
    /// </summary>
    public class PageNumberItem
    {
        // Sentinel for "..." rendering
        public static readonly PageNumberItem Ellipsis = new PageNumberItem(-1, 0);

        /// <summary>
        /// IsCurrent is fixed when the item is built, so UpdatePageNumbers builds new items each
        /// time the current page changes.
        /// </summary>
        public PageNumberItem(int number, int currentPage)
        {
            Number = number;
            IsCurrent = number == currentPage;
        }

        public int Number { get; }

        public bool IsCurrent { get; }

        /// <summary>
        /// Any negative number counts as an ellipsis. The shared Ellipsis instance uses -1 and may
        /// appear twice in one collection.
        /// </summary>
        public bool IsEllipsis
        {
            get { return Number < 0; }
        }

        public string DisplayText
        {
            get { return IsEllipsis ? "…" : Number.ToString(); }
        }
    }

    /// <summary>
    /// Groups queues under one container name and container type for the tree.
    /// </summary>
    public class AuditQueueContainerViewModel : TreeViewItemViewModelBase
    {
        private ObservableCollection<AuditQueueViewModel> _auditQueues;

        public ObservableCollection<AuditQueueViewModel> AuditQueues
        {
            get
            {
                return _auditQueues ?? (_auditQueues = new ObservableCollection<AuditQueueViewModel>());
            }
        }

        public string ContainerName { get; set; }

        public QueueContainerType ContainerType { get; set; }
    }

    public class AuditPrivateQueueContainerViewModel: ViewModelBase
    {
        private ObservableCollection<AuditQueueViewModel> _auditQueues;

        public ObservableCollection<AuditQueueViewModel> AuditQueues
        {
            get
            {
                return _auditQueues ?? (_auditQueues = new ObservableCollection<AuditQueueViewModel>());
            }
        }

        /// <summary>
        /// Wraps the collection it is given. If that is null, AuditQueues creates an empty one on
        /// first read.
        /// </summary>
        public AuditPrivateQueueContainerViewModel(ObservableCollection<AuditQueueViewModel> auditQueues)
        {
            _auditQueues = auditQueues;
        }
    }

    public class AuditQueueViewModel : TreeViewItemViewModelBase
    {
        /// <summary>
        /// The single child added here is the paging node for this queue. DefaultMessagesNode
        /// returns it while it remains the first child.
        /// </summary>
        public AuditQueueViewModel(string queueName)
        {
            QueueName = queueName;
            Messages.Add(new AuditMessageViewModel { ParentQueue = this });
        }

        public ObservableCollection<AuditMessageViewModel> Messages
        {
            get { return _messages ?? (_messages = new ObservableCollection<AuditMessageViewModel>()); }
        }

        private ObservableCollection<AuditMessageViewModel> _messages;

        #region Computed properties

        public AuditMessageViewModel DefaultMessagesNode => _messages?.Count > 0 ? _messages[0] : null;

        public string QueueName { get; }

        /// <summary>
        /// Set from outside this class. It drives the menus below and the node's
        /// AvailableMessageCount until the first page loads.
        /// </summary>
        public int MessageCount { get; set; }

        public string Label { get; set; }

        public string State { get; set; }

        public QueueContainerType ContainerType { get; set; }

        public string MachineName { get; set; }

        public string CreateTime { get; set; }

        public string LastModifyTime { get; set; }

        public string Priority { get; set; }

        public bool ShowOutgoingQueuePanel
        {
            get
            {
                return ContainerType == QueueContainerType.OutgoingQueue;
            }
        }

        public bool ShowPrivateQueuePanel
        {
            get
            {
                return ContainerType == QueueContainerType.PrivateQueue;
            }
        }

        /// <summary>
        /// Same menu rules as the paging node, but counted with MessageCount instead of the
        /// service's total.
        /// </summary>
        public override bool IsImportMenuVisible => ContainerType == QueueContainerType.PrivateQueue;
        public override bool IsExportMenuVisible => MessageCount > 0;

        public override bool IsMoveMessageMenuVisible
            => ContainerType == QueueContainerType.PrivateQueue && MessageCount > 0;

        #endregion
    }
}
