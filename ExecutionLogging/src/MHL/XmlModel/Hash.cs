using System;
using System.Xml.Serialization;

namespace ExecutionLogging.MHL.XmlModel
{
    /// <summary>
    /// One &lt;hash&gt; entry per file, holding its path, size, dates and the hash strings.
    /// </summary>
    public class Hash
    {
        [XmlElement("file")]
        public string FileIncludingDirectoryPath { get; set; }

        [XmlElement("size")]
        public long Size { get; set; }

        /// <summary>
        /// Assigning this also fills LastModiciation, which is the serialized element;
        /// deserializing sets only the string.
        /// </summary>
        private DateTime m_LastModificationDate;
        [XmlIgnore]
        public DateTime LastModificationDate 
        { 
            get { return m_LastModificationDate; }
            set 
            {
                m_LastModificationDate = value;
                LastModiciation = m_LastModificationDate.UniversalSortableDateTime();
            }
        }

        [XmlElement("lastmodificationdate")]
        public string LastModiciation { get; set; }

        [XmlElement("xxhash64")]
        public string Xx64Hash { get; set; }

        [XmlElement("md5")]
        public string Md5Hash { get; set; }

        [XmlElement("sha1")]
        public string Sha1Hash { get; set; }

        /// <summary>
        /// Assigning this also fills HashDateCreation. The XML keeps only the string, so after
        /// deserializing this stays at its default.
        /// </summary>
        private DateTime m_HashDate;
        [XmlIgnore]
        public DateTime HashDate 
        { 
            get { return m_HashDate; }
            set 
            {
                m_HashDate = value;
                HashDateCreation = m_HashDate.UniversalSortableDateTime();
            } 
        }

        [XmlElement("hashdate")]
        public string HashDateCreation { get; set; }
    }
}
