/*
 * Registers the custom web timeline source type with the client when the plugin is constructed. It
 * builds one TimelineDtoTranslator and gives that same instance to both the day view loader and
 * the activity fetcher. It then registers the loader, the fetcher, the add-timeline view model
 * factory and the source type description under the SourceTypeName key.
 */
using ClientPlugins.Timelines.WebSource.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.ObjectBuilding;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;

namespace ClientPlugins.Timelines.WebSource
{
    [Plugin]
    public class WebSourcePlugin
    {
        private const string TranslationKeyCustomWebSourceType = "ManicTime.Plugin.CustomWebSource.Name";
        public const string SourceTypeName = "ManicTime/Web";

        public WebSourcePlugin(IServiceLocator serviceLocator, ITranslator translator, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, IServiceRegistry serviceRegistry)
        {
            // Registered before the loader and fetcher are built, because both of their
            // constructors take the serializer.
            serviceRegistry.RegisterInstance<WebSourceTimelineSourceAddressSerializer>();

            var timelineDtoTranslator = objectBuilder.Build<TimelineDtoTranslator>();
            // ConstructorParameter.Create passes the shared translator to the loader, so the
            // loader and fetcher read and reset the same cached state.
            var webDayViewLoader = objectBuilder.Build<WebDayViewLoader>(ConstructorParameter.Create(timelineDtoTranslator));
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, webDayViewLoader);
            // Passed as a method group, so a view model is fetched from the service locator each
            // time the factory is called.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddWebSourceTimelineViewModel>);
            // The display name and description are lambdas, so each translation is looked up when
            // it is asked for rather than at registration.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                    () => translator.GetTranslation(TranslationKeyCustomWebSourceType),
                    6)
                .WithHelpTopic(WebTopics.HelpAddCustomWebTimeline)
                .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.WebSource;component/Images/CustomSource.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.CustomWebSource.Description")));
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<WebActivityFetcher>(ConstructorParameter.Create(timelineDtoTranslator)));
        }
    }
}
