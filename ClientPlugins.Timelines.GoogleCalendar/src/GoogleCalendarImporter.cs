/*
 * Turns a Google timeline into host activities. GetActivitiesAsync casts the timeline to
 * GoogleCalendarTimeline and asks the service for the chosen calendars' events in the range. It
 * maps each calendar to a host group and each event to a GenericSingleGroupActivity that points to
 * that group. Both the day-view loader and the search fetcher call it, so the two get activities
 * built the same way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Turns the events of a timeline's chosen calendars into activities, with one group per
    /// calendar carrying its title and colour.
    /// </summary>
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, ITimelineEntityFactory timelineEntityFactory)
        {
            _googleCalendarService = googleCalendarService;
            _timelineEntityFactory = timelineEntityFactory;
        }

        public async Task<Activity[]> GetActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime)
        {
            // The cast throws InvalidCastException for a timeline of any other class, so only
            // timelines built as GoogleCalendarTimeline may be passed in.
            var googleTimeline = (GoogleCalendarTimeline)timeline;
            var calendarGroups = await _googleCalendarService
                .GetCalendarGroups(googleTimeline.TimelineKey, googleTimeline.CalendarsToShow, fromTime, toTime)
                .ConfigureAwait(false);

            // SelectMany flattens the events calendar by calendar, and ToArray runs the lazy
            // selects once here, so enumerating the result later does not make new group or
            // activity objects.
            return calendarGroups.SelectMany(calendarGroup =>
            {
                // One group object is made per calendar and shared by all of its events, so they
                // carry the same title and colour.
                var group = _timelineEntityFactory.Create<Group>(timeline);
                group.SourceId = calendarGroup.Id;
                group.DisplayName = calendarGroup.Title;
                group.Color = calendarGroup.Color;

                return calendarGroup.CalendarEvents.Select(calendarEvent =>
                {
                    var activity = _timelineEntityFactory.Create<GenericSingleGroupActivity>(timeline);
                    activity.SourceId = calendarEvent.Id;
                    activity.DisplayName = calendarEvent.Summary;
                    activity.Group = group;
                    activity.StartTime = calendarEvent.StartTime;
                    activity.EndTime = calendarEvent.EndTime;
                    activity.AdditionalData = calendarEvent.Description;
                    return (Activity)activity;
                });
            }).ToArray();
        }
    }
}
