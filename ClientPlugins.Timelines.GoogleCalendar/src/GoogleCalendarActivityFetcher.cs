using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Supplies activities to search: all events of each timeline's chosen calendars in the range
    /// of days; query and matchAdditionalData are not applied here.
    /// </summary>
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly GoogleCalendarImporter _importer;

        public GoogleCalendarActivityFetcher(GoogleCalendarImporter importer)
        {
            _importer = importer;
        }

        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            foreach (var timeline in timelines)
            {
                // endDate + 1 ends the range at the start of the next day, so the last day is whole.
                var activities = _importer.GetActivitiesAsync(timeline, DateTimeHelper.AsStartDateTime(startDate), DateTimeHelper.AsStartDateTime(endDate + 1)).Result;
                foreach (var activity in activities)
                {
                    yield return activity;
                }
            }
        }
    }
}
