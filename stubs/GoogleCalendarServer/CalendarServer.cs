// Stand-in for the Google Calendar server, which can't be had here: a loopback HttpListener that
// answers users/me/calendarList and calendars/{id}/events from a JSON data file of calendars with
// their events ({"calendars": [{"id", "summary", "backgroundColor", "events": [...]}]}), giving
// only the events that overlap timeMin..timeMax.
// Usage: GoogleCalendarServer <data file> <prefix, such as http://127.0.0.1:8765/calendar/v3/>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class CalendarServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly JArray _calendars;

    public CalendarServer(string dataFile, string prefix)
    {
        var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        _calendars = (JArray)JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataFile), settings)["calendars"];
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using (new CalendarServer(args[0], args[1]))
        {
            Console.WriteLine("Serving the calendars of " + args[0] + " at " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var answer = Answer(context.Request);
            context.Response.StatusCode = answer == null ? 404 : 200;
            context.Response.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes((answer ?? new JObject { ["error"] = new JObject { ["code"] = 404, ["message"] = "Not Found" } }).ToString());
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private JObject Answer(HttpListenerRequest request)
    {
        var segments = request.Url.AbsolutePath.TrimEnd('/').Split('/').Reverse().Select(Uri.UnescapeDataString).ToArray();
        if (segments[0] == "calendarList")
            return new JObject { ["items"] = new JArray(_calendars.Select(c => new JObject(((JObject)c).Properties().Where(p => p.Name != "events")))) };
        var calendar = segments.Length > 2 && segments[0] == "events" && segments[2] == "calendars"
            ? _calendars.FirstOrDefault(c => (string)c["id"] == segments[1])
            : null;
        if (calendar == null)
            return null;
        // Both bounds must be given here, since parsing a missing one throws; the real service
        // treats timeMin and timeMax as optional.
        var timeMin = DateTime.Parse(request.QueryString["timeMin"], CultureInfo.InvariantCulture);
        var timeMax = DateTime.Parse(request.QueryString["timeMax"], CultureInfo.InvariantCulture);
        // The singleEvents flag is ignored, so recurring events are not expanded into occurrences
        // as the real service does when it is set.
        return new JObject { ["items"] = new JArray(calendar["events"].Where(e => Time(e["start"]) < timeMax && Time(e["end"]) > timeMin)) };
    }

    private static DateTime Time(JToken time) => time["dateTime"] != null
        ? DateTime.Parse((string)time["dateTime"], CultureInfo.InvariantCulture)
        : DateTime.ParseExact((string)time["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture);

    public void Dispose() => _listener.Close();
}
