/*
 * Collects the counters of one verification and repair pass, plus the list of files that failed
 * verification. The counters are updated with Interlocked so several threads can report at once.
 * Each file is counted once in NumberOfFiles as unchecked, verified or missing, so when only these
 * methods are used, NumberOfFiles equals the sum of those three counts. Repair results are counted
 * separately.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using HedgeSettings.Interfaces;

namespace EventLogging.Interfaces
{
    public class VerificationAndRepairInformation : IVerificationRepairProcessing
    {
        // Statistics
        public int NumberOfFiles;
        public int NumberOfUncheckedFiles;
        public int NumberOfVerifiedFiles;
        public int NumberOfMissingFiles;
        public int NumberOfFailedVerifications;
        public int NumberOfRepairedFiles;
        public int NumberOfNotRepairedFiles;
        public DateTime Started { get; set; }
        public string FinalState { get; set; }

        /// <summary>
        /// A ConcurrentBag, so failures can be added from several threads; its order is not the
        /// order in which they were added.
        /// </summary>
        public ConcurrentBag<Tuple<string, long>> FailedVerificationDescription = new ConcurrentBag<Tuple<string, long>>();
        public string VerificationFailureMessage;
        
        /// <summary>
        /// Set on the first verification failure and never cleared.
        /// </summary>
        public bool RepairNeeded { get; private set; }

        public bool VerificationFinished { get; set; }
        /// <summary>
        /// True when every failed verification has been counted as repaired or not repaired; for
        /// example 3 failures, 2 repaired and 1 not repaired give 0 and true, and with no failures
        /// it is true at once.
        /// </summary>
        public bool RepairFinished
        {
            get
            {
                // Repair is finished when all failed verified files are (not) repaired
                return (NumberOfFailedVerifications - NumberOfRepairedFiles - NumberOfNotRepairedFiles) == 0;
            }
        }

        public void AddMissingFile()
        {
            Interlocked.Increment(ref NumberOfFiles);
            Interlocked.Increment(ref NumberOfMissingFiles);
        }

        public void AddUncheckedFile(int number = 1)
        {
            Interlocked.Add(ref NumberOfFiles, number);
            Interlocked.Add(ref NumberOfUncheckedFiles, number);
        }

        public void AddVerificationFailure(Tuple<string, long> extensionWithSize)
        {
            RepairNeeded = true;
            Interlocked.Increment(ref NumberOfFiles);
            Interlocked.Increment(ref NumberOfVerifiedFiles);
            Interlocked.Increment(ref NumberOfFailedVerifications);
            FailedVerificationDescription.Add(extensionWithSize);
        }

        public void AddVerificationSucces()
        {
            Interlocked.Increment(ref NumberOfFiles);
            Interlocked.Increment(ref NumberOfVerifiedFiles);
        }

        public void AddRepairedFile()
        {
            Interlocked.Increment(ref NumberOfRepairedFiles);
        }

        public void AddRepairFailure()
        {
            Interlocked.Increment(ref NumberOfNotRepairedFiles);
        }
    }
}
