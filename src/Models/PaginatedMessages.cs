/*
 * Holds one page of audit messages, or of their view models, with page numbers and totals set by
 * the caller; the navigation flags derive from CurrentPage and TotalPages, treating page 1 as the
 * first.
 */
using GalraNo.AuditMessageRecovery.ViewModels;
using System.Collections.Generic;

namespace GalraNo.AuditMessageRecovery.Models
{
    public class PaginatedMessages
    {
        public List<AuditMessage> Messages { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int PageSize { get; set; }
        public int TotalMessageCount { get; set; }

        /// <summary>
        /// Messages starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public PaginatedMessages()
        {
            this.Messages = new List<AuditMessage>();
        }

        public bool HasPreviousPage
        {
            get
            {
                // For example, CurrentPage 3 of TotalPages 3 gives HasPreviousPage true and
                // HasNextPage false; with TotalPages 0, both flags are false on page 1.
                return (this.CurrentPage > 1);
            }
        }


        public bool HasNextPage
        {
            get
            {
                return (this.CurrentPage < this.TotalPages);
            }
        }

    }
    
    /// <summary>
    /// Same paging shape and rules as PaginatedMessages, but holding view models instead of raw
    /// messages.
    /// </summary>
    public class PaginatedMessageViewModels
    {
        public List<AuditMessageViewModel> Messages { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int PageSize { get; set; }
        public int TotalMessageCount { get; set; }

        public PaginatedMessageViewModels()
        {
            this.Messages = new List<AuditMessageViewModel>();
        }

        public bool HasPreviousPage
        {
            get
            {
                return (this.CurrentPage > 1);
            }
        }

        public bool HasNextPage
        {
            get
            {
                return (this.CurrentPage < this.TotalPages);
            }
        }
    }
}
