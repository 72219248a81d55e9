/*
 * Log record written by XmlSerializer under a LogEntry root. A new entry defaults to the machine
 * name, the local date and time formatted yyyy-MM-dd and HH:mm:ss, and a status of "Success".
 */
using System;
using System.Xml.Serialization;

namespace SysaLor.Core.Models
{
    [XmlRoot("LogEntry")]
    public class LogEntry
    {
        [XmlElement("ComputerName")]
        public string ComputerName { get; set; } = System.Environment.MachineName;

        [XmlElement("Date")]
        public string Date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");

        [XmlElement("Time")]
        public string Time { get; set; } = DateTime.Now.ToString("HH:mm:ss");

        /// <summary>
        /// Excluded from the XML, so after deserialization it holds the load time, not the logged
        /// time.
        /// </summary>
        [XmlIgnore]
        public DateTime Timestamp { get; set; } = DateTime.Now;

        [XmlElement("Status")]
        public string Status { get; set; } = "Success";

        [XmlElement("Description")]
        public string Description { get; set; } = string.Empty;
    }
}
