/*
 * Reports application events to Mixpanel through a single, lazily created instance. Its fields
 * read the MixPanel token from settings and build a client whose super properties are gathered
 * once, when that instance is created. While work runs, callers fill a FileCopyInformation or
 * VerificationAndRepairInformation, then pass it to the matching completion method. That method
 * copies the counters into a message class, turns the final state into a readable label and tracks
 * it under a fixed event name. When Track returns false, an error is logged and nothing more
 * happens.
 */
using System;
using System.Linq;
using EventLogging.Interfaces;
using EventLogging.Interfaces.MixPanelMessages;
using HedgeSettings;
using log4net;
using Mixpanel;
using System.Reflection;
using Utilities.HardwareInformation;
using System.IO;
using HedgeSettings.Interfaces;

namespace EventLogging
{
    public class EventLogsProvider : IEventLogs
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static EventLogsProvider m_EventLogsProvider = null;

        private string m_LastSentException;
        private string m_LastExceptionSender;
        private readonly string m_Token = SettingProvider.Instance.GetSetting("MixPanel").GetValue<string>("Token");

        /// <summary>
        /// The client is built in a field initializer, so the hardware and settings snapshot in
        /// EventSuperProperties is taken once, when the single instance is created, and reused for
        /// every event it sends.
        /// </summary>
        private IMixpanelClient m_MixpanelClient = new MixpanelClient(SettingProvider.Instance.GetSetting("MixPanel").GetValue<string>("Token"), null, new EventSuperProperties());

        private EventLogsProvider()
        {
        }

        /// <summary>
        /// Creates the instance on first access and returns that same object afterwards; the
        /// constructor is private, so this is the only way to get one.
        /// </summary>
        public static IEventLogs Instance
        {
            get
            {
                if (m_EventLogsProvider == null)
                {
                    m_EventLogsProvider = new EventLogsProvider();
                }
                return m_EventLogsProvider;
            }
        }

        public void ApplicationOpen()
        {
            var openMessage = new OpenMessage();
            bool result = m_MixpanelClient.Track("App Open", openMessage);
            if (!result)
            {
                m_Logger.Error("Failed to sent App Open");
            }
        }

        public void CancelFileCopy()
        {
            
        }

        public void FileCopyCompleted(FileCopyInformation copyInformation)
        {
            var fileCopyMessage = new CopyOperationCompleted();
            fileCopyMessage.StartedAt = copyInformation.Started;
            // The completion time is taken here, at reporting time, not from copyInformation.
            fileCopyMessage.CompletedAt = DateTime.Now;
            fileCopyMessage.BytesCopied = copyInformation.TotalAmountOfTransferredBytes;
            fileCopyMessage.FileAmount = copyInformation.TotalAmountOfTransferredFiles;
            fileCopyMessage.FilesSkipped = copyInformation.TotalAmountOfSkippedFiles;
            fileCopyMessage.BytesSkipped = copyInformation.TotalAmountOfSkippedBytes;
            // Each path is reduced to the root directory name of its drive, such as D:\, before
            // the disk lookup; when the lookup returns null, the model and protocol names are left
            // unset.
            var sourceInfo = HardDiskInformation.GetExtendedDriveInfo(new DriveInfo(copyInformation.SourcePath).RootDirectory.Name, false);
            if (sourceInfo != null)
            {
                fileCopyMessage.SourceModelName = sourceInfo.DiskModel;
                fileCopyMessage.SourceProtocolName = sourceInfo.DiskInterface;
            }
            var destinationInfo = HardDiskInformation.GetExtendedDriveInfo(new DriveInfo(copyInformation.DestinationPath).RootDirectory.Name, false);
            if (destinationInfo != null)
            {
                fileCopyMessage.DestinationModelName = destinationInfo.DiskModel;
                fileCopyMessage.DestinationProtocolName = destinationInfo.DiskInterface;
            }
            fileCopyMessage.FileExtensions = copyInformation.EncounterFileExtension;
            fileCopyMessage.FailedFiles = copyInformation.GetFailedFiles;
            fileCopyMessage.SecondsRemaining = copyInformation.SecondsRemaining;
            fileCopyMessage.VerifiedProgress = copyInformation.VerificationProgress;
            // FinalState must be set before this call, since ConvertState upper-cases it; for
            // example BUSY becomes Copying.
            fileCopyMessage.State = CopyOperationCompleted.ConvertState(copyInformation.FinalState);

            bool result = m_MixpanelClient.Track("File Copy Operation completed", fileCopyMessage);
            if (!result)
            {
                m_Logger.Error("Failed to sent CopyOperationCompleted");
            }
        }

        public void VerificationAndRepairCompleted(VerificationAndRepairInformation vrInformation)
        {
            var message = new DestinationVerifyAndRepair();
            message.StartedAt = vrInformation.Started;
            message.CompletedAt = DateTime.Now;
            message.AmountOfFiles = vrInformation.NumberOfFiles;
            message.AmountOfUncheckedFiles = vrInformation.NumberOfUncheckedFiles;
            message.AmountOfVerifiedFiles = vrInformation.NumberOfVerifiedFiles;
            message.AmountOfMissingFiles = vrInformation.NumberOfMissingFiles;
            message.AmountOfFailedVerification = vrInformation.NumberOfFailedVerifications;
            message.AmountOfRepairedFiles = vrInformation.NumberOfRepairedFiles;
            message.AmountOfNotRepairedFiles = vrInformation.NumberOfNotRepairedFiles;

            // Starts empty so the concatenation below has a base; with no failures the property is
            // sent as an empty string.
            message.FailedVerificationDescription = String.Empty;
            int number = 1;
            // Entries are numbered from 1 and joined with commas, so (jpg, 1024) and (mov, 2048)
            // give 1 JPG 1024,2 MOV 2048; the bag's enumeration order decides which entry gets
            // which number.
            foreach (Tuple<string, long> tuple in vrInformation.FailedVerificationDescription)
            {
                if (number != 1)
                {
                    message.FailedVerificationDescription += ",";
                }
                message.FailedVerificationDescription += String.Format("{0} {1} {2}", number++, tuple.Item1.ToUpper(), tuple.Item2);
            }

            message.State = DestinationVerifyAndRepair.ConvertState(vrInformation.FinalState);

            bool result = m_MixpanelClient.Track("Destination Verify and Repair", message);
            if (!result)
            {
                m_Logger.Error("Failed to sent VerificationAndRepairCompleted");
            }
        }


        /// <summary>
        /// Only updates the stored Transfers count in the MixPanel settings, for example from 4 to
        /// 5; no Mixpanel event is tracked here.
        /// </summary>
        public void IncreaseTransfer()
        {
            var totalTransfers = SettingProvider.Instance.GetSetting("MixPanel").GetValue<int>("Transfers");
            var increasedTotal = totalTransfers + 1;

            m_Logger.Debug(string.Format("Total number of Transfers increased from {0} to {1}", totalTransfers, increasedTotal));

            SettingProvider.Instance.GetSetting("MixPanel").SetValue<int>(increasedTotal, "Transfers");
        }

        public void ExceptionOccured(string sender, Exception exception)
        {
            // Sends unless both the sender and the message match the last sent exception, so only
            // an exact repeat is dropped.
            if ((sender != m_LastExceptionSender) || (m_LastSentException != exception.Message))
            {
                // The pair is remembered before sending, so a repeat is still suppressed when the
                // previous Track failed; only the latest pair is kept, so A, B, A sends all three.
                m_LastExceptionSender = sender;
                m_LastSentException = exception.Message;

                var message = new EventLogging.Interfaces.MixPanelMessages.ExceptionOccured();
                message.ErrorMessage = exception.Message;
                message.ErrorNumber = exception.HResult;
                message.StackTrace = exception.StackTrace;

                bool result = m_MixpanelClient.Track("Exception Occured", message);
                if (!result)
                {
                    m_Logger.Error("Failed to sent ExceptionOccured");
                }
            }
        }
    }
}
