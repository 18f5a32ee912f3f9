using System;
using System.Xml.Serialization;

namespace ExecutionLogging.MHL.XmlModel
{
    /// <summary>
    /// Creator block of the hash list; the DateTime properties are skipped by the serializer and
    /// only feed their string twins.
    /// </summary>
    public class CreatorInfo
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("username")]
        public string UserName { get; set; }

        [XmlElement("hostname")]
        public string HostName { get; set; }

        [XmlElement("tool")]
        public string ApplicationFullVersionName { get; set; }

        [XmlElement("startdate")]
        public string StartDate { get; set; }

        /// <summary>
        /// Assigning Started also rewrites StartDate. Setting StartDate directly, or deserializing,
        /// leaves Started at its default.
        /// </summary>
        private DateTime m_StartDate;
        [XmlIgnore]
        public DateTime Started
        {
            get { return m_StartDate; }
            set 
            { 
                m_StartDate = value;
                StartDate = m_StartDate.UniversalSortableDateTime();
            }
        }

        [XmlElement("finishdate")]
        public string FinishDate { get; set; }

        /// <summary>
        /// Works the same way as Started: only FinishDate is written to XML.
        /// </summary>
        private DateTime m_FinishDate;
        [XmlIgnore]
        public DateTime Finished
        {
            get { return m_FinishDate; }
            set 
            {
                m_FinishDate = value;
                FinishDate = m_FinishDate.UniversalSortableDateTime();
            }
        }
    }
}
