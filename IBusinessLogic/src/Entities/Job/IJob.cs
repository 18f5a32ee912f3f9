using System;
using System.Collections.Generic;
using IBusinessLogic.Types;

namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// A unit of work the engine puts on the thread pool: after AddToThreadPool, Execute runs it.
    /// </summary>
    public interface IJob
    {
        Guid Identifier { get; }
        JobStatus Status { get; }

        event JobExecutionEventHandler ExecutionEvent;

        void AddToThreadPool();
        void Execute(object stateInfo);
        void Cancel();
    }

    /// <summary>
    /// A copy from one source to one destination.
    /// </summary>
    public interface ITransferJob : IJob
    {
        Drive.SourceDrive SourceDrive { get; }
        Drive.DestinationDrive DestinationDrive { get; }
    }

    /// <summary>
    /// The part of a copy to several destinations at once that writes one destination.
    /// </summary>
    public interface ISubTransferJob : ITransferJob
    {
    }

    /// <summary>
    /// Re-reads the files of a finished copy on its destination.
    /// </summary>
    public interface IVerificationJob : IJob
    {
    }

    /// <summary>
    /// Copies one file that failed verification again, from a connected copy or the source.
    /// </summary>
    public interface IRepairJob : IJob
    {
        void DetermineSourceToRepairFrom(List<Drive.Drive> connectedDrives);
    }
}
