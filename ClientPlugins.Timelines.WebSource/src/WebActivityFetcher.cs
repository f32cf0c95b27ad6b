/*
 * Fetches activities for a search across web timelines. It downloads each timeline's data for the
 * requested range and translates it with the shared TimelineDtoTranslator. Timelines are handled
 * one after another, and only as far as the caller enumerates.
 */
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.WebSource.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;

namespace ClientPlugins.Timelines.WebSource
{
    public class WebActivityFetcher : IActivityFetcher
    {
        private readonly TimelineDtoTranslator _timelineDtoTranslator;
        private readonly WebSourceTimelineSourceAddressSerializer _addressSerializer;

        public WebActivityFetcher(TimelineDtoTranslator timelineDtoTranslator, WebSourceTimelineSourceAddressSerializer addressSerializer)
        {
            _timelineDtoTranslator = timelineDtoTranslator;
            _addressSerializer = addressSerializer;
        }

        public IEnumerable<Activity> Enumerate(Finkit.ManicTime.Plugins.Timelines.Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            foreach (var timeline in timelines)
            {
                // Blocks on the download through Result, so a failed request surfaces as an
                // AggregateException during enumeration. The upper bound is built from endDate +
                // 1, the start of the value after endDate, so endDate itself falls inside the
                // range.
                var timelineDto = HttpHelper.GetTimelineAsync(
                        _addressSerializer.Deserialize(timeline.SourceAddress),
                        DateTimeHelper.AsStartDateTime(startDate),
                        DateTimeHelper.AsStartDateTime(endDate + 1))
                    .Result;
                _timelineDtoTranslator.SetTimeline(timeline, timelineDto);
                // ToArray snapshots the values before yielding, so the caller keeps this
                // timeline's activities even after the next SetTimeline resets the translator.
                foreach (var activity in _timelineDtoTranslator.Activities.Values.ToArray())
                {
                    yield return activity;
                }
            }
        }
    }
}
