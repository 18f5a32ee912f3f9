using System.Xml.Serialization;

namespace IBusinessLogic.Entities.Drive
{
    /// <summary>
    /// The contents of a drive's HedgeEnabled.xml: whether it wants to be a destination, and the folder on it
    /// (relative to its root in the file) to copy into.
    /// </summary>
    [XmlRoot("HedgeEnabled")]
    public class HedgeEnabledInfo
    {
        public bool AutoDestinationEnabled { get; set; }
        public string SelectedPath { get; set; }
    }
}
