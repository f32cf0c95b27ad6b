namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Represents a Google Calendar group that can contain multiple calendar events
    /// </summary>
    public class CalendarGroup
    {
        /// <summary>
        /// Gets or sets the unique identifier of the calendar group
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the title of the calendar group
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the color of the calendar group (represented as an integer value)
        /// </summary>
        public int Color { get; set; }

        /// <summary>
        /// Gets or sets the array of calendar events in this group
        /// </summary>
        public CalendarEvent[] CalendarEvents { get; set; }
    }
}
