/*
 * Builds a timeline request URL by appending FromTime and ToTime query parameters, written in XML
 * Schema date-time form without a time zone offset.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System;
using System.Xml;

namespace ClientPlugins.Timelines.WebSource
{
    public static class WebSourceUrlFactory
    {
        public static string GetTimelineQuery(string timelineUrl, DateTime fromTime, DateTime toTime)
        {
            var queryParameters = new NameValueCollection
            {
                { "FromTime", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified) },
                { "ToTime", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified) }
            };

            StringBuilder fullUrl = new StringBuilder(timelineUrl);
            // Uses '?' when the URL has no query yet and '&' otherwise, so a URL that already ends
            // in ?a=1 gets &FromTime=…&ToTime=… appended. new Uri throws UriFormatException for a
            // relative or malformed URL.
            fullUrl.AppendFormat(
                string.IsNullOrEmpty(new Uri(timelineUrl).Query)
                    ? "?{0}"
                    : "&{0}",
                string.Join("&", queryParameters.AllKeys.Select(k => string.Format("{0}={1}", k, queryParameters[k])).ToArray()));

            return fullUrl.ToString();
        }
    }
}
