using System;
using System.Collections.Generic;
using System.Linq;
using HedgeSettings;
using IBusinessLogic.Types;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// Totals for one source-to-destination job. Every count and byte total is recomputed from the
    /// four lists on each read.
    /// </summary>
    internal class ProcessReport
    {
        public ProcessReport(string source, string destination, HashTypeEnum hashType)
        {
            // Throws if source or destination is null, empty or whitespace.
            if(String.IsNullOrWhiteSpace(source)) 
            {
                throw new ArgumentNullException("Source is null or not set");
            }
            if (String.IsNullOrWhiteSpace(destination))
            {
                throw new ArgumentNullException("Destination is null or not set");
            }
            Files = new List<ProcessedFile>();
            SkippedFiles = new List<ProcessedFile>();
            HiddenFiles = new List<ProcessedFile>();
            SkippedHiddenFiles = new List<ProcessedFile>();
            // MinValue means not set yet. If only Started is set, Duration comes out negative.
            Started = DateTime.MinValue;
            Finished = DateTime.MinValue;
            Source = source;
            Destination = destination;
            // Starts as SUCCESS and only changes when a caller sets it.
            Status = ReportStatus.SUCCESS;
            HashType = hashType;
        }

        public string Destination
        {
            get;
            private set;
        }
        public ReportStatus Status { get; set; }

        public TimeSpan Duration { get { return Finished.Subtract(Started); } }

        public IList<ProcessedFile> Files { get; private set; }
        public IList<ProcessedFile> SkippedFiles { get; private set; }
        public IList<ProcessedFile> HiddenFiles { get; private set; }
        public IList<ProcessedFile> SkippedHiddenFiles { get; private set; }
        /// <summary>
        /// Visible plus hidden copied files. Skipped lists are not counted.
        /// </summary>
        public long TransferredFileCount { get { return Files.Count + HiddenFiles.Count; } }
        public long SkippedExistingCount { get { return SkippedExistingFileCount + SkippedExistingHiddenFileCount; } }
        /// <summary>
        /// SkippedFiles also holds failed entries. Only those with no FailureReason count here.
        /// </summary>
        public long SkippedExistingFileCount 
        { 
            get 
            { 
                return SkippedFiles.Where(skipped => !skipped.FailureReason.HasValue).Count(); }
        }

        public long SkippedExistingHiddenFileCount
        {
            get
            {
                return SkippedHiddenFiles.Where(skipped => !skipped.FailureReason.HasValue).Count();
            }
        }

        public DateTime Finished 
        {
            get; 
            set; 
        }
        public string Source 
        { 
            get;
            private set;
        }
        public DateTime Started 
        { 
            get;
            set;
        }

        /// <summary>
        /// Example: copied files of 100 and 200 bytes plus a 50-byte hidden file give 350. The sum
        /// is not checked for overflow.
        /// </summary>
        public long TotalNumberOfBytesTransferred { get { return TotalNumberOfBytesVisibleFiles + TotalNumberOfBytesHiddenFiles; } }
        public long TotalNumberOfBytesSkipped { get { return TotalNumberOfBytesVisibleSkippedFiles + TotalNumberOfBytesHiddenSkippedFiles; } }
        public long TotalNumberOfBytesVisibleFiles { get { return Files.Sum(file => file.FileSize); } }
        /// <summary>
        /// Includes skipped entries that carry a FailureReason.
        /// </summary>
        public long TotalNumberOfBytesVisibleSkippedFiles { get { return SkippedFiles.Sum(file => file.FileSize); } }
        public long TotalNumberOfBytesHiddenFiles { get { return HiddenFiles.Sum(file => file.FileSize); } }
        public long TotalNumberOfBytesHiddenSkippedFiles { get { return SkippedHiddenFiles.Sum(file => file.FileSize); } }
        public HashTypeEnum HashType
        {
            get;
            private set;
        }

    }
}
