using System;

namespace IBusinessLogic.Entities.Drive
{
    /// <summary>
    /// A drive as the destination of a transfer: its PathToProcess, else the whole drive.
    /// </summary>
    public class DestinationDrive
    {
        public DestinationDrive(Drive drive)
        {
            Drive = drive;
            DriveLetter = drive.DriveLetter;
            Identifier = drive.Identifier;
            Path = string.IsNullOrEmpty(drive.PathToProcess) ? drive.DriveLetter : drive.PathToProcess;
        }

        public Drive Drive { get; private set; }
        public string DriveLetter { get; private set; }
        public Guid Identifier { get; private set; }
        public string Path { get; private set; }
    }
}
