/*
 * Carries the properties of the destination verify and repair event and maps the operation's final
 * state to a readable label.
 */
using Mixpanel;
using System;

namespace EventLogging.Interfaces.MixPanelMessages
{
    class DestinationVerifyAndRepair : MessageBase
    {
        public DestinationVerifyAndRepair()
        {

        }

        /// <summary>
        /// The numeric prefixes in the names make the eight counters sort in this order when
        /// property names are sorted alphabetically.
        /// </summary>
        [MixpanelName("1 - Amount of Files")]
        public int AmountOfFiles { get; set; }

        [MixpanelName("2 - Amount of Unchecked Files")]
        public int AmountOfUncheckedFiles { get; set; }

        [MixpanelName("3 - Amount of Verified Files")]
        public int AmountOfVerifiedFiles { get; set; }

        [MixpanelName("4 - Amount of Missing Files")]
        public int AmountOfMissingFiles { get; set; }

        [MixpanelName("5 - Amount of Failed Verification")]
        public int AmountOfFailedVerification { get; set; }

        [MixpanelName("6 - Amount of Repaired Files")]
        public int AmountOfRepairedFiles { get; set; }

        [MixpanelName("7 - Amount of Not Repaired Files")]
        public int AmountOfNotRepairedFiles { get; set; }

        /// <summary>
        /// Holds the numbered, comma-joined list of failed files built in EventLogsProvider, for
        /// example 1 JPG 1024,2 MOV 2048.
        /// </summary>
        [MixpanelName("8 - Failed Verification Description")]
        public string FailedVerificationDescription { get; set; }

        /// <summary>
        /// These three have no numeric prefix and internal setters; EventLogsProvider fills them
        /// when the event is reported.
        /// </summary>
        [MixpanelName("Started At")]
        public DateTime StartedAt { get; internal set; }
        [MixpanelName("Completed At")]
        public DateTime CompletedAt { get; internal set; }
        [MixpanelName("Final State")]
        public string State { get; internal set; }

        internal static string ConvertState(string verificationAndRepairInformationState)
        {
            // Uses the same table as the copy event's ConvertState and ignores case, so CANCELING
            // and CANCELED both give Canceled.
            switch (verificationAndRepairInformationState.ToUpperInvariant())
            {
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
