/*
 * Loads the day view for web timelines. For each timeline it downloads the data for the requested
 * local time range, translates it with the shared TimelineDtoTranslator and reports it through
 * onLoadComplete. The callback runs once per timeline with a one-entry dictionary, not once for
 * the whole set. Each timeline is awaited before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.WebSource.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.WebSource
{
    public class WebDayViewLoader : IDayViewLoader
    {
        private readonly TimelineDtoTranslator _timelineDtoTranslator;
        private readonly WebSourceTimelineSourceAddressSerializer _addressSerializer;

        public WebDayViewLoader(TimelineDtoTranslator timelineDtoTranslator, WebSourceTimelineSourceAddressSerializer addressSerializer)
        {
            _timelineDtoTranslator = timelineDtoTranslator;
            _addressSerializer = addressSerializer;
        }

        public async void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
                try
                {
                    var timelineDto = await HttpHelper.GetTimelineAsync(
                            _addressSerializer.Deserialize(timeline.SourceAddress),
                            fromLocalTime,
                            toLocalTime);
                    // SetTimeline and the read of Activities both run after the await, so the
                    // result comes from this timeline's DTO.
                    _timelineDtoTranslator.SetTimeline(timeline, timelineDto);
                    // Each result holds the translated activities, an empty folder array and null
                    // for the last argument.
                    onLoadComplete(new[] { timeline }
                        .ToDictionary(t => t, t => 
                            new DayViewLoadResult(
                                _timelineDtoTranslator.Activities.Values.ToArray(),
                                new Folder[0],
                                null)), null);
                }
                catch (Exception ex)
                {
                    // A failure goes to AsyncExceptionHandler and is then reported for this
                    // timeline as a null result together with the exception. The loop then carries
                    // on with the remaining timelines.
                    AsyncExceptionHandler.Handle(ex);
                    onLoadComplete(new[] { timeline }
                        .ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                }
            }
        }
    }
}
