namespace IBusinessLogic.Entities.Drive
{
    /// <summary>
    /// Which list of the engine a drive is in.
    /// </summary>
    public enum DriveLocation
    {
        not_Set,
        Source,
        Destination
    }

    /// <summary>
    /// HedgeEnabled: the drive's root holds a HedgeEnabled.xml.
    /// </summary>
    public enum DriveVendor
    {
        Unknown,
        HedgeEnabled
    }

    /// <summary>
    /// What a drive entry stands for: a mounted drive, a media device, or a collection of folders.
    /// </summary>
    public enum DriveCollectionType
    {
        Drive,
        MTP,
        DirectoryCollection
    }
}
