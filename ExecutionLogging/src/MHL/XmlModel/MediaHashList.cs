using System.Xml.Serialization;
using System.Collections.Generic;

namespace ExecutionLogging.MHL.XmlModel
{
    [XmlRoot("hashlist")]
    public class MediaHashList
    {
        /// <summary>
        /// Every child starts out non-null, so writers can fill them in directly. The version
        /// attribute defaults to "1.1".
        /// </summary>
        public MediaHashList()
        {
            HegdeDetails = new HedgeInfo();
            ListVersion = "1.1";
            Creator = new CreatorInfo();
            Hashes = new List<Hash>();
        }

        [XmlElement("hedge")]
        public HedgeInfo HegdeDetails { get; set; }
   
        [XmlElement("creatorinfo")]
        public CreatorInfo Creator { get; set; }

        /// <summary>
        /// Written as repeated &lt;hash&gt; elements with no wrapper element.
        /// </summary>
        [XmlElement("hash")]
        public List<Hash> Hashes { get; set; }

        [XmlAttribute("version")]
        public string ListVersion { get; set; }
    }
}
