/*
 * Wizard page for a web timeline. OnViewLoaded copies an edited timeline's title and URL into the
 * bound properties, and CanMoveToNextPage writes them back, creating a timeline when none is being
 * edited. State must be set before either call. The result goes to State.AddTimeline or
 * State.UpdateTimeline, so saving is a side effect of the move rather than a separate step.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
    /// <summary>
    /// Single wizard page (IsLastPage) that asks for a title and the web source's URL and saves the
    /// timeline when the wizard tries to move forward.
    /// </summary>
    public class AddWebSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly WebSourceTimelineSourceAddressSerializer _addressSerializer;
        private string _title;
        private string _url;

        public AddWebSourceTimelineViewModel(ITimelineFactory timelineFactory, WebSourceTimelineSourceAddressSerializer addressSerializer)
        {
            _timelineFactory = timelineFactory;
            _addressSerializer = addressSerializer;

            Name = Translation.Current["ADD_CUSTOM_WEB"];
            HelpTopic = WebTopics.HelpAddCustomWebTimeline;
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }

        public string Url
        {
            get { return _url; }
            set { _url = value; OnPropertyChanged(nameof(Url)); }
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var timeline = State.EditedTimeline;
            if (timeline != null)
            {
                Title = timeline.DisplayName;
                // SourceAddress holds the XML that CanMoveToNextPage writes, so it is read back
                // through the same serializer.
                Url = _addressSerializer.Deserialize(timeline.SourceAddress).Url;
            }
        }

        public override bool CanMoveToNextPage()
        {
            // Without an address there is nothing to load, so the wizard stays on this page.
            if (string.IsNullOrEmpty(Url))
                return false;

            // A new timeline comes from the host factory under the web source type name; an edited
            // one is changed in place.
            var timeline = State.EditedTimeline ?? _timelineFactory.Create(WebSourcePlugin.SourceTypeName, "CLASS_TIMELINE_WEB");
            timeline.SourceTypeName = WebSourcePlugin.SourceTypeName;
            timeline.SourceAddress = _addressSerializer.Serialize(new WebSourceTimelineSourceAddress { Url = Url });
            // A page left untitled is named by its address.
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Url;

            if (State.EditedTimeline == null)
                State.AddTimeline.Invoke(timeline);
            else
                State.UpdateTimeline.Invoke(timeline);

            return true;
        }

        public override bool IsLastPage => true;
    }
}
