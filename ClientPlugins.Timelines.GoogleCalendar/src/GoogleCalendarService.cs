using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Signs in to Google and reads calendars. The client secrets come from client_secret.json in
    /// the content folder; each timeline's sign-in is kept under its key in a token store there.
    /// </summary>
    public class GoogleCalendarService
    {
        private readonly string _contentDir;

        public GoogleCalendarService(string contentDir)
        {
            _contentDir = contentDir;
        }

        /// <summary>
        /// Answers from the token store when the key has signed in before; otherwise the browser
        /// opens for the person to sign in.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            ClientSecrets secrets;
            using (var stream = File.OpenRead(Path.Combine(_contentDir, "client_secret.json")))
            {
                secrets = GoogleClientSecrets.FromStream(stream).Secrets;
            }
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, new[] { CalendarService.Scope.CalendarReadonly },
                timelineKey, cancellationToken, new FileDataStore(Path.Combine(_contentDir, "Tokens"), true)).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var service = await CreateServiceAsync(timelineKey).ConfigureAwait(false);
            var calendars = await service.CalendarList.List().ExecuteAsync().ConfigureAwait(false);
            return calendars.Items.Select(c => new GoogleCalendarListItem { Id = c.Id, Title = c.Summary }).ToArray();
        }

        /// <summary>
        /// One group for each of the given calendars, holding its events that overlap from..to.
        /// </summary>
        public async Task<CalendarGroup[]> GetCalendarGroups(string timelineKey, string[] calendarIds, DateTime from, DateTime to)
        {
            var service = await CreateServiceAsync(timelineKey).ConfigureAwait(false);
            var calendars = await service.CalendarList.List().ExecuteAsync().ConfigureAwait(false);
            var groups = new List<CalendarGroup>();
            foreach (var calendar in calendars.Items.Where(c => calendarIds.Contains(c.Id)))
            {
                var request = service.Events.List(calendar.Id);
                request.TimeMin = from;
                request.TimeMax = to;
                // Recurring events come back as their single occurrences.
                request.SingleEvents = true;
                var events = await request.ExecuteAsync().ConfigureAwait(false);
                groups.Add(new CalendarGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    Color = ColorHelper.ToRgb(calendar.BackgroundColor),
                    CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
                });
            }
            return groups.ToArray();
        }

        private async Task<CalendarService> CreateServiceAsync(string timelineKey)
        {
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = await GetCredentialsAsync(timelineKey, CancellationToken.None).ConfigureAwait(false),
                ApplicationName = "ClientPlugins.Timelines.GoogleCalendar"
            });
        }
    }
}
