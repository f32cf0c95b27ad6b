// Stand-in for the host program that loads the timeline plug-ins. The host can't be had here: this
// holds only the members the plug-ins call, in the namespaces their using lines name, doing that
// work plainly (a small container, a registry of what plug-ins register, text data, wizard pages).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.ObjectBuilding;
using Finkit.ManicTime.Common.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;

namespace Finkit.ManicTime.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute { }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }

    /// <summary>The host's part: one container and one registry, and every [Plugin] class built with its services.</summary>
    public class PluginHost
    {
        public ServiceContainer Container { get; } = new ServiceContainer();
        public PluginRegistry Registry { get; } = new PluginRegistry();

        public PluginHost()
        {
            Container.RegisterInstance<ITranslator>(new Translator());
            Container.RegisterInstance<ITimelineTypeRegistry>(Registry);
            Container.RegisterInstance<ISourceTypeRegistry>(Registry);
            Container.RegisterInstance<ITimelineFactory>(Registry);
            Container.RegisterInstance<ITimelineEntityFactory>(Registry);
        }

        public void Load(Assembly assembly, string contentDir)
        {
            var context = new PluginContext { Spec = assembly.GetName().Name, ContentDir = contentDir };
            foreach (var type in LoadableTypes(assembly).Where(t => t != null && t.IsDefined(typeof(PluginAttribute))))
                Container.Build(type, ConstructorParameter.Create(context));
        }

        // Types whose base can't be loaded (WPF under Mono) are left out.
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types; }
        }
    }

    /// <summary>Keeps what plug-ins register, keyed by type name, for the host to look up.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly List<Tuple<string, Type, Func<object>>> _entityFactories = new List<Tuple<string, Type, Func<object>>>();
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();
        public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>>();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory) => TimelineFactories[timelineTypeName] = factory;
        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory) =>
            _entityFactories.Add(Tuple.Create(timelineTypeName, typeof(T), (Func<object>)(() => factory())));
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) =>
            AddTimelineViewModelFactories[sourceTypeName] = factory;

        public Timeline Create(string typeName, string className) =>
            TimelineFactories.TryGetValue(typeName, out var factory) ? factory() : new Timeline(null, typeName, className, t => null);

        public T Create<T>(Timeline timeline) where T : new()
        {
            var registered = _entityFactories.FirstOrDefault(f => f.Item1 == timeline.TypeName && typeof(T).IsAssignableFrom(f.Item2));
            return registered != null ? (T)registered.Item3() : new T();
        }
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDefaultDisplayName;

        public TimelineType(string spec, string name, Func<string> getDefaultDisplayName)
        {
            Name = name;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public string Name { get; }
        public string GetDefaultDisplayName() => _getDefaultDisplayName();
        public TimelineType WithAllowMultipleInstances(bool allow) => this;
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public virtual string TextData { get; set; }
        public string DisplayName { get => _displayName ?? _getDefaultDisplayName(this); set => _displayName = value; }
    }

    /// <summary>Keeps a [Serializable] T as text: its fields, written with DataContractSerializer.</summary>
    public class TextDataSerializer<T> where T : new()
    {
        private readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(T));

        private string _textData;

        public T Data { get; private set; } = new T();

        public string TextData
        {
            get => _textData;
            set
            {
                _textData = value;
                if (string.IsNullOrEmpty(value))
                    Data = new T();
                else
                    using (var reader = XmlReader.Create(new StringReader(value)))
                        Data = (T)_serializer.ReadObject(reader);
            }
        }

        public void SetValue(Func<bool> isSame, Action set)
        {
            if (isSame())
                return;
            set();
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text))
                _serializer.WriteObject(writer, Data);
            _textData = text.ToString();
        }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string AdditionalData { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public int Color { get; set; }
        public byte[] Icon16 { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder { }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddCustomWebTimeline = "help/add-custom-web-timeline";
    }

    public static class DateTimeHelper
    {
        /// <summary>Day numbers count consecutive days from 1 January of year 1.</summary>
        public static DateTime AsStartDateTime(int day) => DateTime.MinValue.AddDays(day);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute) => _execute = execute;

        public bool CanExecute { get; set; } = true;
        public void Execute() => _execute();
    }
}

namespace Finkit.ManicTime.Common.Core.Activities
{
    public interface ICanSetIsActive
    {
        void SetIsActive(bool isActive);
    }

    public interface ICanSetDisplayKey
    {
        void SetDisplayKey(string displayKey);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();
        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>(params ConstructorParameter[] parameters);
    }

    public class ConstructorParameter
    {
        public Type Type { get; private set; }
        public object Value { get; private set; }
        public static ConstructorParameter Create<T>(T value) => new ConstructorParameter { Type = typeof(T), Value = value };
    }
}

namespace Finkit.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup
{
    public class GenericSingleGroupActivity : Activity { }
}

namespace Finkit.ManicTime.Common.ServiceProviders.Manager
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getName, int order)
        {
            Name = name;
            GetName = getName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetName { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData);
    }

    public class PluginContext
    {
        public string Spec { get; set; }
        public string ContentDir { get; set; }
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp) => Activities = activities;

        public Activity[] Activities { get; }
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string className);
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public Action<Timeline> AddTimeline { get; set; }
        public Action<Timeline> UpdateTimeline { get; set; }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }
        public bool IsRefreshing { get => _isRefreshing; set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); } }
        public bool ShowCancelButton { get => _showCancelButton; set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); } }

        public virtual void OnViewLoaded(bool isReloaded) { }
        public virtual bool CanMoveToNextPage() => true;
        public virtual WizardModel<TState> GetNextPage() => null;
        public virtual bool IsLastPage => false;
        public void Cancel() => OnCancel();
        protected virtual void OnCancel() { }
        protected void OnCloseRequested(MessageButtons buttons) => CloseRequested?.Invoke(buttons);
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons { Ok, Cancel }

    public static class ViewHelper
    {
        public static void ShowError(object windowHost, Exception error, string title)
        {
            if (error != null)
                Console.Error.WriteLine(error.Message);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static int ToArgb(System.Windows.Media.Color color) => (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class AsyncExceptionHandler
    {
        public static void Handle(Exception exception) => Console.Error.WriteLine(exception.Message);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>"#RRGGBB" as 0xRRGGBB.</summary>
        public static int ToRgb(string color) => Convert.ToInt32(color.TrimStart('#'), 16);
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
        void RegisterInstance<T>();
    }

    /// <summary>
    /// Registered instances, types built once on first use, and constructor injection by parameter
    /// type; anything else asked for is built anew.
    /// </summary>
    public class ServiceContainer : IServiceLocator, IServiceRegistry, IObjectBuilder
    {
        private readonly Dictionary<Type, Lazy<object>> _instances = new Dictionary<Type, Lazy<object>>();

        public ServiceContainer()
        {
            RegisterInstance<IServiceLocator>(this);
            RegisterInstance<IServiceRegistry>(this);
            RegisterInstance<IObjectBuilder>(this);
        }

        public void RegisterInstance<T>(T instance) => _instances[typeof(T)] = new Lazy<object>(() => instance);
        public void RegisterInstance<T>() => _instances[typeof(T)] = new Lazy<object>(() => Build(typeof(T)));
        public T GetInstance<T>() => (T)GetInstance(typeof(T));
        public T Build<T>(params ConstructorParameter[] parameters) => (T)Build(typeof(T), parameters);

        private object GetInstance(Type type) => _instances.TryGetValue(type, out var instance) ? instance.Value : Build(type);

        public object Build(Type type, params ConstructorParameter[] parameters)
        {
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException("Nothing is registered for " + type);
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters()
                .Select(p => parameters.FirstOrDefault(c => p.ParameterType.IsAssignableFrom(c.Type))?.Value ?? GetInstance(p.ParameterType))
                .ToArray());
        }
    }
}
