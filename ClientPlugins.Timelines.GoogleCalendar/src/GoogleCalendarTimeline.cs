/*
 * Keeps a Google Calendar timeline's settings (group color, timeline key and calendar names) in
 * one serializable object, exposed both as the timeline's TextData string and as typed properties.
 * All of these go through one lazily created TextDataSerializer, so the string form and the typed
 * properties share the same state.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Serializable]
    public class GoogleCalendarTextData
    {
        int _groupColor;
        string _timelineKey;
        string[] _calendarsToShow;
        public int GroupColor { get { return _groupColor; } set { _groupColor = value; } }
        public string TimelineKey { get { return _timelineKey; } set { _timelineKey = value; } }
        public string[] CalendarsToShow { get { return _calendarsToShow; } set { _calendarsToShow = value; } }
    }
    public class GoogleCalendarTimeline : Timeline
    {
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, String> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }

        TextDataSerializer<GoogleCalendarTextData> _textData;
        TextDataSerializer<GoogleCalendarTextData> _TextData
        {
            // Created on first access and then reused, so TextData and every typed property read
            // and write the same serializer instance.
            get { return _textData = _textData ?? new TextDataSerializer<GoogleCalendarTextData>(); }
        }

        public override String TextData
        {
            get
            {
                return _TextData.TextData;
            }
            set
            {
                _TextData.TextData = value;
            }
        }
        public int GroupColor
        {
            get
            {
                return _TextData.Data.GroupColor;
            }
            set
            {
                // The comparison with the current value and the assignment are handed to SetValue
                // as separate delegates rather than assigned directly.
                _TextData.SetValue(() => _TextData.Data.GroupColor == value, () => _TextData.Data.GroupColor = value);
            }
        }
        public string[] CalendarsToShow
        {
            get
            {
                return _TextData.Data.CalendarsToShow;
            }
            set
            {
                // The == on string[] compares references, so a new array holding the same names
                // still counts as a different value.
                _TextData.SetValue(() => _TextData.Data.CalendarsToShow == value, () => _TextData.Data.CalendarsToShow = value);
            }
        }
        public string TimelineKey
        {
            get
            {
                return _TextData.Data.TimelineKey;
            }
            set
            {
                _TextData.SetValue(() => _TextData.Data.TimelineKey == value, () => _TextData.Data.TimelineKey = value);
            }
        }
    }
}
