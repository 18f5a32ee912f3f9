/*
 * Counting and status calls made per file during a verification and repair pass;
 * VerificationAndRepairInformation implements them and derives completion from the repair
 * counters.
 */
using System;

namespace EventLogging.Interfaces
{
    public interface IVerificationRepairProcessing
    {
        bool VerificationFinished { set; get; }
        bool RepairNeeded { get; }
        bool RepairFinished { get; }
        void AddVerificationSucces();
        void AddVerificationFailure(Tuple<string, long> extensionWithSize);
        void AddUncheckedFile(int number = 1);
        void AddMissingFile();
        void AddRepairedFile();
        void AddRepairFailure();
    }
}
