// The start: does the host program's part and no more. It loads both plug-ins into the host
// stand-in, then adds (web) or edits (google) a timeline through the registered wizard page and
// runs the registered day-view loader and activity fetcher for a range of days.
// Usage: web <url> <from> <to>
//        google <contentDir> <timelineKey> <from> <to> [calendarId...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

public static class Program
{
    private static readonly PluginHost Host = new PluginHost();

    public static void Main(string[] args)
    {
        var contentDir = args[0] == "google" ? Path.GetFullPath(args[1]) : AppDomain.CurrentDomain.BaseDirectory;
        foreach (var plugin in new[] { "ClientPlugins.Timelines.GoogleCalendar.dll", "ClientPlugins.Timelines.WebSource.dll" })
            Host.Load(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, plugin)), contentDir);
        foreach (var sourceType in Host.Registry.SourceTypes.Values.OrderBy(s => s.Order))
            Console.WriteLine("Source type " + sourceType.Name + " (" + sourceType.GetName() + ")");

        var timeline = args[0] == "google" ? EditGoogleTimeline(args[2], args.Skip(5).ToArray()) : AddWebTimeline(args[1]);
        var from = DateTime.Parse(args[args[0] == "google" ? 3 : 2]);
        var to = DateTime.Parse(args[args[0] == "google" ? 4 : 3]);

        var loaded = new ManualResetEvent(false);
        Console.WriteLine("Day view:");
        Host.Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, from, to.AddDays(1),
            (results, error) => { Print(error, () => results[timeline].Activities); loaded.Set(); });
        loaded.WaitOne();

        Console.WriteLine("Search:");
        var firstDay = (int)(from - DateTimeHelper.AsStartDateTime(0)).TotalDays;
        var lastDay = (int)(to - DateTimeHelper.AsStartDateTime(0)).TotalDays;
        Print(null, () => Host.Registry.ActivityFetchers[timeline.SourceTypeName].Enumerate(new[] { timeline }, firstDay, lastDay, "", false).ToArray());
    }

    private static dynamic Page(string sourceTypeSuffix, TimelineEditorWizardState state)
    {
        dynamic page = Host.Registry.AddTimelineViewModelFactories.Single(f => f.Key.EndsWith(sourceTypeSuffix)).Value();
        page.State = state;
        page.OnViewLoaded(false);
        return page;
    }

    // Sets the page's fields as its view would and moves on.
    private static Timeline AddWebTimeline(string url)
    {
        Timeline added = null;
        var page = Page("/Web", new TimelineEditorWizardState { AddTimeline = t => added = t });
        page.Title = url;
        page.Url = url;
        if (!page.CanMoveToNextPage())
            throw new InvalidOperationException("The web page did not add a timeline.");
        return added;
    }

    // Opens a saved Google timeline with the given key, as the host does, and checks the calendars.
    private static Timeline EditGoogleTimeline(string timelineKey, string[] calendarIds)
    {
        // The plug-in registers its timeline factory and its source type under one name.
        var factory = Host.Registry.TimelineFactories.Single(f => f.Key.EndsWith("/GoogleCalendar"));
        dynamic timeline = factory.Value();
        timeline.TimelineKey = timelineKey;
        timeline.SourceTypeName = factory.Key;
        var page = Page("/GoogleCalendar", new TimelineEditorWizardState { EditedTimeline = timeline, UpdateTimeline = t => { } });
        SpinWait.SpinUntil(() => page.CalendarListVisible || page.Error != null, 30000);
        if (!page.CalendarListVisible)
            throw new InvalidOperationException("The Google page did not list the calendars.");
        Console.WriteLine("Calendars:");
        foreach (var calendar in page.CalendarList)
        {
            calendar.IsChecked = calendarIds.Contains((string)calendar.Id);
            Console.WriteLine((calendar.IsChecked ? " [x] " : " [ ] ") + calendar.Id + " " + calendar.Title);
        }
        if (!page.CanMoveToNextPage())
            throw new InvalidOperationException("The Google page did not update the timeline.");
        return timeline;
    }

    private static void Print(Exception error, Func<Activity[]> getActivities)
    {
        try
        {
            if (error != null)
                throw error;
            foreach (var activity in getActivities().OrderBy(a => a.StartTime))
                Console.WriteLine(" " + activity.StartTime.ToString("yyyy-MM-dd HH:mm") + " - " + activity.EndTime.ToString("yyyy-MM-dd HH:mm") + "  " + activity.DisplayName + "  [" + activity.Group?.DisplayName + "]");
        }
        catch (Exception e)
        {
            Console.WriteLine(" Error: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message);
        }
    }
}
