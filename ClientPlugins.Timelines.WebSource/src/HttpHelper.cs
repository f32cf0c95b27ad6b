/*
 * Fetches one web timeline: builds the query URL for the address and range, streams the response
 * and deserializes it as a TimelineDto.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ClientPlugins.Timelines.WebSource.Dto;
using ClientPlugins.Timelines.WebSource.Wizard;

namespace ClientPlugins.Timelines.WebSource
{
    /// <summary>
    /// Downloads a web source's timeline for a date range.
    /// </summary>
    public static class HttpHelper
    {
        public static async Task<TimelineDto> GetTimelineAsync(WebSourceTimelineSourceAddress address, DateTime fromTime, DateTime toTime)
        {
            // A failed HTTP status makes GetStreamAsync throw HttpRequestException, so the caller
            // gets an exception rather than a DTO.
            using (var client = new HttpClient())
            using (var stream = await client.GetStreamAsync(WebSourceUrlFactory.GetTimelineQuery(address.Url, fromTime, toTime)).ConfigureAwait(false))
            {
                return (TimelineDto)new XmlSerializer(typeof(TimelineDto)).Deserialize(stream);
            }
        }
    }
}
