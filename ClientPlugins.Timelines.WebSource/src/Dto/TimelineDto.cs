/*
 * Shapes the XML a web source returns: a Timeline root holding Color, Activities and Groups, with
 * each activity naming its group by GroupId.
 */
using System;
using System.Xml.Serialization;

namespace ClientPlugins.Timelines.WebSource.Dto
{
    /// <summary>
    /// The timeline a web source answers with, read as XML.
    /// </summary>
    [XmlRoot("Timeline")]
    public class TimelineDto
    {
        public string Color { get; set; }
        public ActivityDto[] Activities { get; set; }
        public GroupDto[] Groups { get; set; }
    }

    /// <summary>
    /// Through these XmlType names, array items are read as Activity and Group elements inside
    /// Activities and Groups.
    /// </summary>
    [XmlType("Activity")]
    public class ActivityDto
    {
        public string DisplayName { get; set; }
        public string GroupId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string AdditionalData { get; set; }
        /// <summary>
        /// Nullable, so a missing element is told apart from false.
        /// </summary>
        public bool? IsActive { get; set; }
    }

    [XmlType("Group")]
    public class GroupDto
    {
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public string Icon16 { get; set; }
        public string DisplayKey { get; set; }
    }
}
