using System.Xml.Serialization;

namespace ExecutionLogging.MHL.XmlModel
{
    /// <summary>
    /// Hedge block of the hash list, holding the root path and free text.
    /// </summary>
    public class HedgeInfo
    {
        [XmlElement("rootPath")]
        public string RootPath { get; set; }

        [XmlElement("info")]
        public string Information { get; set; }
    }
}
