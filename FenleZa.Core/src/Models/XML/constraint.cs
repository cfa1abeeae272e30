/*
 * Describes the rule for a location's value; the reader fills minimum and maximum for Range and
 * allowedValue for Discrete.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FenleZa.Core.Models.XML
{
    public class constraint
    {
        [XmlElement]
        public string type { get; set; }

        [XmlElement]
        public int? minimumValue { get; set; }

        /// <summary>
        /// XmlSerializer omits a null minimumValue through this flag, and maximumValueSpecified
        /// does the same for maximumValue.
        /// </summary>
        [XmlIgnore]
        public bool minimumValueSpecified => minimumValue != null;

        [XmlElement]
        public int? maximumValue { get; set; }

        [XmlIgnore]
        public bool maximumValueSpecified => maximumValue != null;

        [XmlElement]
        public List<int> allowedValue { get; set; }
    }
}
