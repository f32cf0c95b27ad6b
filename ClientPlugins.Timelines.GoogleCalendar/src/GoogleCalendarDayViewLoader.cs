/*
 * Serves the day view from Google Calendar: for each timeline key it awaits the importer's
 * activities between fromLocalTime and toLocalTime. It passes them to onLoadComplete as a
 * one-entry dictionary with no folders and a null timestamp. Timelines are awaited one after
 * another. Because BeginLoad is async void, the caller learns of results only through that
 * callback.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Loads each timeline separately and reports it through its own onLoadComplete call, so one
    /// failing timeline does not stop the others.
    /// </summary>
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly GoogleCalendarImporter _importer;

        public GoogleCalendarDayViewLoader(GoogleCalendarImporter importer)
        {
            _importer = importer;
        }

        public async void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
                try
                {
                    var activities = await _importer.GetActivitiesAsync(timeline, fromLocalTime, toLocalTime);
                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, new DayViewLoadResult(activities, new Folder[0], null) } }, null);
                }
                catch (Exception ex)
                {
                    AsyncExceptionHandler.Handle(ex);
                    // The failed timeline maps to null and its exception is passed alongside,
                    // after the shared handler has seen it.
                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, null } }, ex);
                }
            }
        }
    }
}
