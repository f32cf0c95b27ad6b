// Stand-in for the Google Calendar API client library (Google.Apis.Calendar.v3), which no package
// registry here serves: only the members the plug-in calls, built on the served Google.Apis.
// Its base address defaults to Google's; the GOOGLE_CALENDAR_BASE_URI variable points it elsewhere.
using System;
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public override string Name => "calendar";
        public override string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI") ?? BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => new string[0];
        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    public class CalendarListResource
    {
        private readonly IClientService _service;

        public CalendarListResource(IClientService service) => _service = service;

        public ListRequest List() => new ListRequest(_service);

        public class ListRequest : ClientServiceRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service) => InitParameters();

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "users/me/calendarList";
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service) => _service = service;

        public ListRequest List(string calendarId) => new ListRequest(_service, calendarId);

        public class ListRequest : ClientServiceRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public DateTime? TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public DateTime? TimeMax { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                foreach (var name in new[] { "timeMin", "timeMax", "singleEvents" })
                    RequestParameters.Add(name, new Parameter { Name = name, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// This has no NextPageToken, unlike the library's CalendarList, so only a first page of
    /// entries can be read.
    /// </summary>
    public class CalendarList
    {
        [JsonProperty("items")] public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("backgroundColor")] public string BackgroundColor { get; set; }
    }

    /// <summary>
    /// This has no NextPageToken either, unlike the library's Events.
    /// </summary>
    public class Events
    {
        [JsonProperty("items")] public IList<Event> Items { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("location")] public string Location { get; set; }
        [JsonProperty("start")] public EventDateTime Start { get; set; }
        [JsonProperty("end")] public EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        [JsonProperty("dateTime")] public DateTime? DateTime { get; set; }
        [JsonProperty("date")] public string Date { get; set; }
    }
}
