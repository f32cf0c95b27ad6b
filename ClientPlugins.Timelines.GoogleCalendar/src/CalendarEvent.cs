using Google.Apis.Calendar.v3.Data;
using System;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Represents a calendar event with basic information like time, title, and location
    /// </summary>
    public class CalendarEvent
    {
        /// <summary>
        /// Gets or sets the unique identifier of the calendar event
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the start time of the calendar event
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time of the calendar event
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// Gets or sets the summary/title of the calendar event
        /// </summary>
        public string Summary { get; set; }

        /// <summary>
        /// Gets or sets the description of the calendar event
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the location of the calendar event
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets whether this is an all-day event
        /// </summary>
        public bool IsAllDay { get; set; }

        /// <summary>
        /// Creates a CalendarEvent from a Google Calendar Event object
        /// </summary>
        public static CalendarEvent FromGoogleEvent(Event googleEvent)
        {
            // Timed events come back as DateTime values, while all-day events carry only a
            // "yyyy-MM-dd" date string. An all-day event on 2024-03-05 becomes StartTime
            // 2024-03-05 00:00 and EndTime 2024-03-06 00:00, because the service reports the end
            // date as exclusive. ParseExact throws if neither DateTime nor a date in that format
            // is present.
            var calendarEvent = new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
                // If start time has no DateTime, it's an all-day event
                IsAllDay = !googleEvent.Start.DateTime.HasValue,
                // For all-day events, use Date property instead of DateTime
                StartTime = googleEvent.Start.DateTime ?? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                EndTime = googleEvent.End.DateTime ?? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            };

            // IsAllDay is set only from Start, so it is true exactly when StartTime came from a
            // parsed date.
            return calendarEvent;
        }
    }
}
