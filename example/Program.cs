/*
 * Copies the first argument's folder into each folder named after it through the engine from
 * SFIEngineProvider. Main registers the drives, starts the transfers, polls until each one has a
 * final status, prints the outcomes and waits for Enter.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BusinessLogic.Implementation;
using ExecutionLogging;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Types;

namespace Example
{
    /// <summary>
    /// The project's start: copies a source folder into one or more destination folders with the live engine,
    /// which verifies and repairs the copies afterwards.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // All(Directory.Exists) covers the source too, so one missing folder among the
            // arguments gives exit code 1.
            if (args.Length < 2 || !args.All(Directory.Exists))
            {
                Console.Error.WriteLine("Usage: Example.exe SOURCE DESTINATION [DESTINATION...]  (all existing folders)");
                return 1;
            }

            var engine = SFIEngineProvider.Instance.SFIEngineInterface;
            engine.Sources.Add(FolderDrive(args[0]));
            // Each destination pairs with the one source, so "A B C" gives two transfers, A to B
            // and A to C.
            foreach (var destination in args.Skip(1))
                engine.Destinations.Add(FolderDrive(destination));

            engine.Transfer();
            // Transfer returns while copying goes on; with no transfers Any is false and the loop
            // ends at once.
            while (engine.Transfers.Any(transfer => !IsFinal(transfer.Status)))
                Thread.Sleep(100);

            foreach (var transfer in engine.Transfers)
                Console.WriteLine($"{transfer.SourceDrive.Path} -> {transfer.DestinationDrive.Path}: {transfer.Status}");
            Console.WriteLine($"Text logs: {ExecutionLog.TransferLogFolder}");
            Console.WriteLine("Verification and repair go on in the background; press Enter to quit.");
            Console.ReadLine();
            return 0;
        }

        private static Drive FolderDrive(string folder)
        {
            var path = Path.GetFullPath(folder);
            // GetFullPath makes a relative argument absolute against the current directory before
            // it names both the volume and the folder to process.
            return new Drive(new DriveInfo(path), false) { PathToProcess = path };
        }

        private static bool IsFinal(JobStatus status)
        {
            return status == JobStatus.SUCCEEDED || status == JobStatus.COMPLETED_WITH_WARNINGS || status == JobStatus.FAILED || status == JobStatus.CANCELED;
        }
    }
}
