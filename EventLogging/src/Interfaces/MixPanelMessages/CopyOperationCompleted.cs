/*
 * Carries the properties of the completed copy event, each sent under the name given by its
 * MixpanelName attribute, and maps the copy state string to a readable label.
 */
using Mixpanel;
using System;
using log4net;

namespace EventLogging.Interfaces.MixPanelMessages
{
    class CopyOperationCompleted : MessageBase
    {        
        [MixpanelName("Completed At")]
        public DateTime CompletedAt { get; set; }

        [MixpanelName("Bytes Copied")]
        public long BytesCopied { get; set; }

        [MixpanelName("Bytes Skipped")]
        public long BytesSkipped { get; set; }

        [MixpanelName("Destination Model Name")]
        public string DestinationModelName { get; set; }

        [MixpanelName("Destination Protocol Name")]
        public string DestinationProtocolName { get; set; }

        [MixpanelName("File Amount")]
        public int FileAmount { get; set; }

        [MixpanelName("Files Skipped")]
        public int FilesSkipped { get; set; }

        /// <summary>
        /// Holds the JSON-style extension count string built by FileCopyInformation.
        /// </summary>
        [MixpanelName("File Extensions")]
        public string FileExtensions { get; set; }


        [MixpanelName("Started At")]
        public DateTime StartedAt { get; set; }
        [MixpanelName("State")]
        public string State { get; set; }

        /// <summary>
        /// Setters from here down are internal, so only code in this assembly, such as
        /// EventLogsProvider, fills them.
        /// </summary>
        [MixpanelName("Source Model Name")]
        public string SourceModelName { get; internal set; }

        [MixpanelName("Source Protocol Name")]
        public string SourceProtocolName { get; internal set; }

        /// <summary>
        /// Empty when no file failed; otherwise the nested array built by
        /// FileCopyInformation.GetFailedFiles.
        /// </summary>
        [MixpanelName("Failed Files")]
        public string FailedFiles { get; internal set; }

        [MixpanelName("Seconds Remaining")]
        public double SecondsRemaining { get; internal set; }

        [MixpanelName("Verified Progress")]
        public Decimal VerifiedProgress { get; internal set; }

        /// <summary>
        /// Convert the state of the file copy operation to a readable string for mixpanel
        /// </summary>
        /// <param name="copyInformationState">state retrieved from the file copy operation</param>
        /// <returns></returns>
        internal static string ConvertState(string copyInformationState)
        {
            // Matching ignores case because the input is upper-cased first, so paused and PAUSED
            // both give Copying; a null state throws here, and any state not listed gets the
            // default label.
            switch (copyInformationState.ToUpperInvariant())
            {
                // INDEXING is reported as Preparing, and the two pre-start states share Waiting.
                case "INDEXING":
                    return "Preparing";
                case "WAITING_TO_START":
                case "ADDED_TO_THREADPOOL":
                    return "Waiting";
                case "BUSY":
                case "PAUSED":
                    return "Copying";
                case "CANCELING":
                case "CANCELED":
                    return "Canceled";
                case "FAILED":
                    return "Failed";
                case "SUCCEEDED":
                    return "Success";
                case "COMPLETED_WITH_WARNINGS":
                    return "Warnings";
                default:
                    return "unknow state";
            }
        }
    }
}
