/*
 * Wires a Google Calendar timeline into the host application and keys every registration to one
 * timeline type name. The constructor first creates a calendar service over the plugin's content
 * directory and registers it alongside the importer. It then builds the day view loader, registers
 * the timeline type with its timeline and entity factories, and registers the day view loader, the
 * add-timeline wizard and the source type. It ends by registering the activity fetcher. The
 * services are registered before the loader and fetcher are built, so they are available if those
 * objects request them.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.ObjectBuilding;
using Finkit.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Finkit.ManicTime.Common.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        /// <summary>
        /// Every registry call in the constructor is keyed by this name, so the type, factories,
        /// loader, wizard and fetcher all resolve together.
        /// </summary>
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string GoogleTimelineNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            // Register services
            var googleCalendarService = new GoogleCalendarService(pluginContext.ContentDir);
            // Registering this one instance lets later resolutions share the service built over
            // the plugin's content directory.
            serviceRegistry.RegisterInstance<GoogleCalendarService>(googleCalendarService);
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();
            var dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

            // Register timelines
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(GoogleTimelineNameKey))
                .WithAllowMultipleInstances(true);
            // Multiple instances are allowed, so a user can add more than one timeline of this
            // type.
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline reuses the same registered type, and its display name is the
            // type's default name, which comes from the translated name key.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
                new GoogleCalendarTimeline(timelineType, TimelineTypeName, "GoogleCalendar", timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimelineEntityFactory<GenericSingleGroupActivity>(TimelineTypeName, () => new GenericSingleGroupActivity());

            // Register day view loader
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);

            // Register import wizard
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, () => serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>());

            // Register source type and activity fetcher
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(TimelineTypeName, () => 
                    translator.GetTranslation(GoogleTimelineNameKey), 5)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithIcon32Path("ClientPlugins/Timelines/GoogleCalendar/Icon32.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description")));
            // One fetcher instance is built here and serves every timeline of this type.
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
        }
    }
}
