/*
 * Tests the web source timeline plugin: its registry entries, and the add/edit wizard page that
 * builds and updates timelines whose SourceAddress holds a serialized URL. It also checks how
 * HttpHelper.GetTimelineAsync appends the time range to the URL and maps the XML answer onto its
 * DTO. Last, it checks that the day view loader reports one result with an error for each timeline
 * it cannot load. The loopback server plays the remote source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.WebSource;
using ClientPlugins.Timelines.WebSource.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests
{
    public class WebSourceTests
    {
        private readonly PluginHost _host = new PluginHost();

        public WebSourceTests()
        {
            // The content directory is null; these tests do not pass one to the plugin.
            _host.Load(typeof(WebSourcePlugin).Assembly, null);
        }

        private AddWebSourceTimelineViewModel Page(TimelineEditorWizardState state)
        {
            var page = (AddWebSourceTimelineViewModel)_host.Registry.AddTimelineViewModelFactories[WebSourcePlugin.SourceTypeName]();
            page.State = state;
            page.OnViewLoaded(false);
            return page;
        }

        [Fact]
        public void PluginRegistersEverythingUnderItsSourceTypeName()
        {
            var sourceType = _host.Registry.SourceTypes[WebSourcePlugin.SourceTypeName];
            Assert.Equal(6, sourceType.Order);
            Assert.Equal(WebTopics.HelpAddCustomWebTimeline, sourceType.HelpTopic);
            // The icon is a WPF pack URI into the plugin assembly, so it is compared as a string
            // rather than checked as a file.
            Assert.Equal("pack://application:,,,/ClientPlugins.Timelines.WebSource;component/Images/CustomSource.png", sourceType.Icon32Path);
            Assert.NotNull(sourceType.GetName());
            Assert.NotNull(sourceType.GetDescription());
            Assert.IsType<WebDayViewLoader>(_host.Registry.DayViewLoaders[WebSourcePlugin.SourceTypeName]);
            Assert.IsType<WebActivityFetcher>(_host.Registry.ActivityFetchers[WebSourcePlugin.SourceTypeName]);
        }

        [Fact]
        public void AddPageAddsEditsAndRefusesAnEmptyUrl()
        {
            var added = new List<Timeline>();
            var page = Page(new TimelineEditorWizardState { AddTimeline = added.Add });
            // A fresh page with no URL cannot move on and adds nothing.
            Assert.False(page.CanMoveToNextPage());
            Assert.Empty(added);

            page.Title = "Builds";
            // The URL keeps its query string, which must survive serializing into SourceAddress
            // and reading it back.
            page.Url = "http://127.0.0.1/builds?team=1";
            Assert.True(page.CanMoveToNextPage());
            var timeline = Assert.Single(added);
            Assert.Equal(WebSourcePlugin.SourceTypeName, timeline.SourceTypeName);
            // The serializer comes from the host container and decodes the timeline's
            // SourceAddress back into the address with its URL.
            var serializer = _host.Container.GetInstance<WebSourceTimelineSourceAddressSerializer>();
            Assert.Equal(page.Url, serializer.Deserialize(timeline.SourceAddress).Url);

            var updated = new List<Timeline>();
            // An edit page must load title and URL from the edited timeline and pass that same
            // instance to UpdateTimeline.
            var editPage = Page(new TimelineEditorWizardState { EditedTimeline = timeline, UpdateTimeline = updated.Add });
            Assert.Equal("Builds", editPage.Title);
            Assert.Equal(page.Url, editPage.Url);
            Assert.True(editPage.CanMoveToNextPage());
            Assert.Same(timeline, Assert.Single(updated));
        }

        [Fact]
        public async Task GetTimelineAsyncSendsTheRangeAndReadsTheXmlAnswer()
        {
            var requests = new List<Uri>();
            // The handler records every request URL and answers with one group and two activities;
            // Break has no GroupId and sets IsActive to false.
            using (var server = new Loopback(request =>
            {
                requests.Add(request.Url);
                return "<Timeline><Color>#112233</Color>" +
                       "<Groups><Group><GroupId>g1</GroupId><DisplayName>Work</DisplayName><Color>#445566</Color><Icon16>AQID</Icon16><DisplayKey>work</DisplayKey></Group></Groups>" +
                       "<Activities><Activity><DisplayName>Coding</DisplayName><GroupId>g1</GroupId><StartTime>2024-03-05T09:00:00</StartTime><EndTime>2024-03-05T10:30:00</EndTime><AdditionalData>notes</AdditionalData></Activity>" +
                       "<Activity><DisplayName>Break</DisplayName><StartTime>2024-03-05T10:30:00</StartTime><EndTime>2024-03-05T11:00:00</EndTime><IsActive>false</IsActive></Activity></Activities></Timeline>";
            }))
            {
                var from = new DateTime(2024, 3, 5);
                // The second call adds a query string to check how the range is appended to an
                // existing query.
                var dto = await HttpHelper.GetTimelineAsync(new WebSourceTimelineSourceAddress { Url = server.Url + "timeline" }, from, from.AddDays(1));
                await HttpHelper.GetTimelineAsync(new WebSourceTimelineSourceAddress { Url = server.Url + "timeline?team=1" }, from, from.AddDays(1));

                // FromTime and ToTime are appended in sortable seconds format, with "?" when the
                // URL has no query and "&" after an existing one, as the second request shows.
                Assert.Equal("?FromTime=2024-03-05T00:00:00&ToTime=2024-03-06T00:00:00", requests[0].Query);
                Assert.Equal("?team=1&FromTime=2024-03-05T00:00:00&ToTime=2024-03-06T00:00:00", requests[1].Query);
                Assert.Equal("#112233", dto.Color);
                var group = Assert.Single(dto.Groups);
                Assert.Equal(new[] { "g1", "Work", "#445566", "AQID", "work" }, new[] { group.GroupId, group.DisplayName, group.Color, group.Icon16, group.DisplayKey });
                Assert.Equal(new[] { "Coding", "Break" }, dto.Activities.Select(a => a.DisplayName));
                Assert.Equal("g1", dto.Activities[0].GroupId);
                Assert.Equal(new DateTime(2024, 3, 5, 10, 30, 0), dto.Activities[0].EndTime);
                Assert.Equal("notes", dto.Activities[0].AdditionalData);
                // IsActive stays null when the element is absent and becomes false when it is
                // given explicitly.
                Assert.Null(dto.Activities[0].IsActive);
                Assert.False(dto.Activities[1].IsActive);
            }
        }

        [Fact]
        public void DayViewLoaderReportsEachFailingTimelineWithItsError()
        {
            var serializer = _host.Container.GetInstance<WebSourceTimelineSourceAddressSerializer>();
            // A freshly released port with no listener makes the request fail to connect.
            var refused = new Timeline(null, WebSourcePlugin.SourceTypeName, null, t => null)
            {
                SourceAddress = serializer.Serialize(new WebSourceTimelineSourceAddress { Url = "http://127.0.0.1:" + Loopback.FreePort() + "/" })
            };
            // This SourceAddress cannot be deserialized, so this timeline fails before any request
            // is sent.
            var unreadable = new Timeline(null, WebSourcePlugin.SourceTypeName, null, t => null) { SourceAddress = "not an address" };
            var reports = new List<KeyValuePair<Dictionary<Timeline, DayViewLoadResult>, Exception>>();

            _host.Registry.DayViewLoaders[WebSourcePlugin.SourceTypeName].BeginLoad(
                new Dictionary<Timeline, object> { { refused, null }, { unreadable, null } }, DateTime.Today, DateTime.Today.AddDays(1),
                (results, error) => { lock (reports) reports.Add(new KeyValuePair<Dictionary<Timeline, DayViewLoadResult>, Exception>(results, error)); });

            Assert.True(SpinWait.SpinUntil(() => reports.Count == 2, 20000));
            // One report per timeline is expected, refused first and then unreadable. Each report
            // carries a null result and a non-null error.
            Assert.Equal(new[] { refused, unreadable }, reports.Select(r => r.Key.Single().Key));
            Assert.All(reports, r => { Assert.Null(r.Key.Single().Value); Assert.NotNull(r.Value); });
        }
    }
}
