using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Job;
using Utilities.ExtendedClasses;
using Drive = IBusinessLogic.Entities.Drive.Drive;

namespace IBusinessLogic.Engine
{
    /// <summary>
    /// The engine a window program drives: the attached drives sorted into sources and destinations, and the
    /// transfers between them.
    /// </summary>
    public interface ISFIEngine
    {
        AsyncObservableCollection<Drive> Drives { get; }
        AsyncObservableCollection<Drive> Sources { get; }
        AsyncObservableCollection<Drive> Destinations { get; }
        AsyncObservableCollection<ITransferJob> Transfers { get; }
        bool TransferPossible { get; }
        int NewTransfersCount { get; }

        void ReloadDrives();
        void Transfer(List<Guid> startList = null);
    }
}
