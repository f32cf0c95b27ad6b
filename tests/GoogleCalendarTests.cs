/*
 * Tests the Google Calendar timeline plugin against a local calendar server. Each test gets its
 * own temp content directory, JSON calendar data, server and token store, because xUnit builds a
 * new class instance per test and disposes it afterwards. Sign-in is faked by writing an unexpired
 * token into the Tokens folder under the key that a timeline or wizard page will use. Plugin parts
 * are fetched from the host registry under the source type name. The tests then drive the wizard
 * page, the day view loader, the activity fetcher and TextData round-tripping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;

namespace Tests
{
    public class GoogleCalendarTests : IDisposable
    {
        /// <summary>
        /// Every registry lookup in these tests uses this source type name as its key.
        /// </summary>
        private const string Name = GoogleCalendarLoaderPlugin.SourceTypeName;
        private readonly PluginHost _host = new PluginHost();
        private readonly string _contentDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly CalendarServer _server;

        public GoogleCalendarTests()
        {
            Directory.CreateDirectory(_contentDir);
            // The content directory passed to Load must hold client_secret.json next to the
            // calendars.json that the server reads.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client_secret.json"), Path.Combine(_contentDir, "client_secret.json"));
            // Standup is a timed event and Offsite an all-day event, both on 5 March. Later falls
            // on 7 March, outside the range that the day view and search tests query. Single
            // quotes keep the JSON readable and are swapped for double quotes when the file is
            // written.
            var events = "[{'id':'standup','summary':'Standup','description':'daily','start':{'dateTime':'2024-03-05T09:00:00'},'end':{'dateTime':'2024-03-05T09:30:00'}}," +
                         "{'id':'offsite','summary':'Offsite','start':{'date':'2024-03-05'},'end':{'date':'2024-03-06'}}," +
                         "{'id':'later','summary':'Later','start':{'dateTime':'2024-03-07T09:00:00'},'end':{'dateTime':'2024-03-07T10:00:00'}}]";
            File.WriteAllText(Path.Combine(_contentDir, "calendars.json"),
                ("{'calendars':[{'id':'work','summary':'Work','backgroundColor':'#9fc6e7','events':" + events + "}," +
                 "{'id':'home','summary':'Home','backgroundColor':'#f83a22','events':[{'id':'dinner','summary':'Dinner','start':{'dateTime':'2024-03-05T18:00:00'},'end':{'dateTime':'2024-03-05T19:00:00'}}]}," +
                 "{'id':'holidays','summary':'Holidays','backgroundColor':'#16a765','events':[]}]}").Replace('\'', '"'));
            // The port comes from Loopback.FreePort, which releases it before CalendarServer binds
            // to it.
            var baseUri = "http://127.0.0.1:" + Loopback.FreePort() + "/calendar/v3/";
            _server = new CalendarServer(Path.Combine(_contentDir, "calendars.json"), baseUri);
            // The environment variable holds the same base URI as _server and is set before the
            // plugin assembly is loaded.
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", baseUri);
            _host.Load(typeof(GoogleCalendarLoaderPlugin).Assembly, _contentDir);
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// The true argument makes the folder a full path rather than one under the user's
        /// application data. IssuedUtc of now plus 3600 seconds keeps the stored token unexpired,
        /// so no refresh is needed.
        /// </summary>
        private void SignIn(string key) => new FileDataStore(Path.Combine(_contentDir, "Tokens"), true).StoreAsync(key,
            new TokenResponse { AccessToken = "access", RefreshToken = "refresh", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();

        /// <summary>
        /// Builds a timeline with a fresh key and stores a token under that key, so its requests
        /// count as signed in.
        /// </summary>
        private GoogleCalendarTimeline Timeline(params string[] calendars)
        {
            var timeline = (GoogleCalendarTimeline)_host.Registry.TimelineFactories[Name]();
            timeline.TimelineKey = Guid.NewGuid().ToString();
            timeline.CalendarsToShow = calendars;
            SignIn(timeline.TimelineKey);
            return timeline;
        }

        /// <summary>
        /// OnViewLoaded is called with false so the page starts its load as it would in the wizard.
        /// </summary>
        private AddGoogleCalendarTimelineViewModel Page(TimelineEditorWizardState state)
        {
            var page = (AddGoogleCalendarTimelineViewModel)_host.Registry.AddTimelineViewModelFactories[Name]();
            page.State = state;
            page.OnViewLoaded(false);
            return page;
        }

        /// <summary>
        /// Waits up to 30 seconds for background work; a timeout fails the assertion.
        /// </summary>
        private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 30000));

        /// <summary>
        /// Sorting by start puts all-day Offsite (midnight) before Standup (09:00) and Dinner
        /// (18:00). Each group colour is the calendar's backgroundColor read as an integer, e.g.
        /// "#9fc6e7" gives 0x9fc6e7. Later and the empty Holidays calendar must not appear.
        /// </summary>
        private static void AssertMarch5Events(IEnumerable<Activity> activities)
        {
            var found = activities.OrderBy(a => a.StartTime).Select(a => (a.DisplayName, a.Group.DisplayName, a.Group.Color, a.StartTime, a.EndTime));
            Assert.Equal(new[]
            {
                ("Offsite", "Work", 0x9fc6e7, new DateTime(2024, 3, 5), new DateTime(2024, 3, 6)),
                ("Standup", "Work", 0x9fc6e7, new DateTime(2024, 3, 5, 9, 0, 0), new DateTime(2024, 3, 5, 9, 30, 0)),
                ("Dinner", "Home", 0xf83a22, new DateTime(2024, 3, 5, 18, 0, 0), new DateTime(2024, 3, 5, 19, 0, 0)),
            }, found);
        }

        [Fact]
        public void PluginRegistersEverythingUnderItsName()
        {
            var registry = _host.Registry;
            Assert.Equal(Name, registry.TimelineTypes[Name].Name);
            var timeline = Assert.IsType<GoogleCalendarTimeline>(registry.TimelineFactories[Name]());
            Assert.IsType<GenericSingleGroupActivity>(registry.Create<Activity>(timeline));
            Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[Name]);
            Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[Name]);
            Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.AddTimelineViewModelFactories[Name]());
            Assert.Equal(5, registry.SourceTypes[Name].Order);
            Assert.Equal(WebTopics.HelpAddGoogleTimeline, registry.SourceTypes[Name].HelpTopic);
            // Icon32Path is resolved relative to the test's base directory.
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, registry.SourceTypes[Name].Icon32Path)));
        }

        [Fact]
        public void NewTimelineSignsInListsCalendarsAndNeedsOneChecked()
        {
            var added = new List<Timeline>();
            var page = Page(new TimelineEditorWizardState { AddTimeline = added.Add });
            // Reads the page's private key so that a token can be stored under it before
            // authorizing.
            var key = (string)typeof(AddGoogleCalendarTimelineViewModel).GetField("mTimelineKey", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            SignIn(key);

            page.AuthorizeCommand.Execute();
            WaitFor(() => page.ConnectionStatusVisible);
            Assert.True(page.ConnectionSuccessful);
            Assert.Equal(new[] { "work", "home", "holidays" }, page.CalendarList.Select(c => c.Id));

            // With no calendar checked, the page refuses to move on, sets an ArgumentException and
            // adds no timeline.
            Assert.False(page.CanMoveToNextPage());
            Assert.IsType<ArgumentException>(page.Error);
            Assert.Empty(added);

            // Index 1 is the "home" calendar, following the server's order.
            page.CalendarList[1].IsChecked = true;
            Assert.True(page.CanMoveToNextPage());
            var timeline = Assert.IsType<GoogleCalendarTimeline>(Assert.Single(added));
            Assert.Equal(key, timeline.TimelineKey);
            Assert.Equal(new[] { "home" }, timeline.CalendarsToShow);
            Assert.Equal(Name, timeline.SourceTypeName);
            Assert.False(string.IsNullOrEmpty(timeline.DisplayName));
            Assert.Equal(TimeSpan.FromMinutes(10), timeline.UpdateInterval);
        }

        [Fact]
        public void SignInWithoutStoredTokenReportsTheError()
        {
            // No token is stored under this page's key, so authorization must end with an error.
            var page = Page(new TimelineEditorWizardState());
            page.AuthorizeCommand.Execute();
            WaitFor(() => page.ConnectionStatusVisible);
            Assert.NotNull(page.Error);
            Assert.False(page.ConnectionSuccessful);
        }

        [Fact]
        public void EditedTimelineHasItsCalendarsCheckedAndIsUpdatedOrReportsAListFailure()
        {
            var timeline = Timeline("home");
            var updated = new List<Timeline>();
            var page = Page(new TimelineEditorWizardState { EditedTimeline = timeline, UpdateTimeline = updated.Add });
            WaitFor(() => page.CalendarListVisible);
            Assert.Equal(new[] { "home" }, page.CalendarList.Where(c => c.IsChecked).Select(c => c.Id));
            Assert.True(page.CanMoveToNextPage());
            Assert.Same(timeline, Assert.Single(updated));

            // After the server is stopped, the calendar list request for a second edited page
            // fails. The test waits until AuthorizeCommand can no longer execute and then expects
            // Error to be set.
            _server.Dispose();
            var failed = Page(new TimelineEditorWizardState { EditedTimeline = timeline });
            WaitFor(() => !failed.AuthorizeCommand.CanExecute);
            Assert.NotNull(failed.Error);
        }

        [Fact]
        public void DayViewShowsOnlyTheChosenCalendarsEventsInRange()
        {
            var timeline = Timeline("work", "home");
            var results = new List<Dictionary<Timeline, DayViewLoadResult>>();
            // The range is 5 to 6 March. The callback asserts that no error came back and collects
            // the results.
            _host.Registry.DayViewLoaders[Name].BeginLoad(new Dictionary<Timeline, object> { { timeline, null } },
                new DateTime(2024, 3, 5), new DateTime(2024, 3, 6), (result, error) => { Assert.Null(error); results.Add(result); });
            WaitFor(() => results.Count == 1);
            AssertMarch5Events(results[0][timeline].Activities);
        }

        [Fact]
        public void SearchFindsTheSameEventsByDayNumbers()
        {
            // Day numbers count whole days since DateTime.MinValue; 2024-03-05 gives 738949. The
            // same number is passed as both start and end to cover that single day.
            var day = (new DateTime(2024, 3, 5) - DateTime.MinValue).Days;
            AssertMarch5Events(_host.Registry.ActivityFetchers[Name].Enumerate(new Timeline[] { Timeline("work", "home") }, day, day, "", false).ToArray());
        }

        [Fact]
        public void TextDataCarriesKeyCalendarsAndColour()
        {
            // GroupColor is set after the key and calendars so that all three must survive the
            // TextData copy into a fresh timeline.
            var saved = Timeline("work", "home");
            saved.GroupColor = 0x123456;
            var loaded = (GoogleCalendarTimeline)_host.Registry.TimelineFactories[Name]();
            loaded.TextData = saved.TextData;
            Assert.Equal(saved.TimelineKey, loaded.TimelineKey);
            Assert.Equal(new[] { "work", "home" }, loaded.CalendarsToShow);
            Assert.Equal(0x123456, loaded.GroupColor);
        }
    }
}
