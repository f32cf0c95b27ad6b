namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// One of the signed-in person's calendars, as the wizard lists it for choosing.
    /// </summary>
    public class GoogleCalendarListItem
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public bool IsChecked { get; set; }
    }
}
