/*
 * Round-trips a web timeline's address as XML text. Serialize writes the Url into a string for the
 * timeline's SourceAddress, and Deserialize reads it back, both through the one XmlSerializer
 * built with the instance.
 */
using System.IO;
using System.Xml.Serialization;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
    /// <summary>
    /// Where a web timeline is read from; kept in the timeline's SourceAddress.
    /// </summary>
    public class WebSourceTimelineSourceAddress
    {
        public string Url { get; set; }
    }

    public class WebSourceTimelineSourceAddressSerializer
    {
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(WebSourceTimelineSourceAddress));

        public string Serialize(WebSourceTimelineSourceAddress address)
        {
            var writer = new StringWriter();
            _serializer.Serialize(writer, address);
            // StringWriter reports UTF-16, so the written XML declaration says utf-16.
            return writer.ToString();
        }

        public WebSourceTimelineSourceAddress Deserialize(string sourceAddress)
        {
            return (WebSourceTimelineSourceAddress)_serializer.Deserialize(new StringReader(sourceAddress));
        }
    }
}
