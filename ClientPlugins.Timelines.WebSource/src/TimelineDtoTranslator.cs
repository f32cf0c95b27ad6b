/*
 * Turns a downloaded TimelineDto into the client's Group and Activity entities for one timeline at
 * a time. SetTimeline picks the timeline and DTO and clears every cached result. The Activities,
 * Groups and DefaultGroup properties then build their values lazily on first read and reuse them
 * until the next SetTimeline. Building an activity reads Groups or DefaultGroup, so reading
 * Activities also builds the groups its activities point to. All state lives in the instance, so a
 * caller must copy what it needs before the next SetTimeline replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.WebSource.Dto;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Common.Core.Activities;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.WebSource
{
    public class TimelineDtoTranslator
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private Timeline _timeline;
        private TimelineDto _timelineDto;
        private Dictionary<string, Finkit.ManicTime.Plugins.Activities.Activity> _activities;
        private Dictionary<string, Group> _groups;
        private Group _defaultGroup;

        /// <summary>
        /// Keyed by SourceId, which CreateActivity fills with a fresh Guid, so the keys never
        /// collide. A DTO with no activity list gives an empty dictionary. Reading this before
        /// SetTimeline has set a DTO throws NullReferenceException.
        /// </summary>
        public Dictionary<string, Finkit.ManicTime.Plugins.Activities.Activity> Activities => _activities ?? (_activities = _timelineDto.Activities != null
            ? _timelineDto.Activities.Select(CreateActivity).ToDictionary(a => a.SourceId)
            : new Dictionary<string, Finkit.ManicTime.Plugins.Activities.Activity>());

        /// <summary>
        /// Keyed by the DTO's GroupId. Two groups with the same id make ToDictionary throw
        /// ArgumentException, and a null GroupId throws ArgumentNullException.
        /// </summary>
        public Dictionary<string, Group> Groups => _groups ?? (_groups = _timelineDto.Groups != null
            ? _timelineDto.Groups.Select(CreateGroup).ToDictionary(g => g.SourceId)
            : new Dictionary<string, Group>());

        /// <summary>
        /// Shared by every activity without a group id and built at most once per SetTimeline.
        /// </summary>
        private Group DefaultGroup => _defaultGroup ?? (_defaultGroup = CreateGroup(null));

        public TimelineDtoTranslator(ITimelineEntityFactory timelineEntityFactory)
        {
            _timelineEntityFactory = timelineEntityFactory;
        }

        /// <summary>
        /// Clearing the caches makes the lazy properties rebuild from the new DTO instead of
        /// returning the previous timeline's entities.
        /// </summary>
        public void SetTimeline(Timeline timeline, TimelineDto timelineDto)
        {
            _timeline = timeline;
            _timelineDto = timelineDto;
            _activities = null;
            _groups = null;
            _defaultGroup = null;
        }

        private Finkit.ManicTime.Plugins.Activities.Activity CreateActivity(ActivityDto activityDto)
        {
            var activity = _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(_timeline);
            activity.SourceId = Guid.NewGuid().ToString();
            activity.DisplayName = activityDto.DisplayName;
            // An activity whose non-empty GroupId matches no group in the DTO throws
            // KeyNotFoundException.
            activity.Group = string.IsNullOrEmpty(activityDto.GroupId) ? DefaultGroup : Groups[activityDto.GroupId];
            activity.StartTime = activityDto.StartTime;
            activity.EndTime = activityDto.EndTime;
            activity.AdditionalData = activityDto.AdditionalData;

            var isActiveSettable = activity as ICanSetIsActive;
            // A missing IsActive is treated as active.
            if (isActiveSettable != null)
                isActiveSettable.SetIsActive(activityDto.IsActive ?? true);

            return activity;
        }
        
        private Group CreateGroup(GroupDto groupDto)
        {
            var group = _timelineEntityFactory.Create<Group>(_timeline);
            // A null DTO stands for the default group, which takes the timeline's color and has no
            // name or display key.
            if (groupDto == null)
            {
                group.SourceId = "ManicTime/Group/AllActivities";
                group.DisplayName = null;
                group.Color = ToColor(_timelineDto.Color);
                var canSetDisplayKey = group as ICanSetDisplayKey;
                if (canSetDisplayKey != null)
                    canSetDisplayKey.SetDisplayKey(null);
            }
            else
            {
                group.SourceId = groupDto.GroupId;
                group.DisplayName = groupDto.DisplayName;
                // The color falls back from the group to the timeline and then, through ToColor,
                // to black.
                group.Color = ToColor(string.IsNullOrEmpty(groupDto.Color) ? _timelineDto.Color : groupDto.Color);
                // Icon16 is Base64 text, and a value that is not valid Base64 throws
                // FormatException.
                group.Icon16 = string.IsNullOrEmpty(groupDto.Icon16) ? null : Convert.FromBase64String(groupDto.Icon16);
                var canSetDisplayKey = group as ICanSetDisplayKey;
                if (canSetDisplayKey != null)
                    canSetDisplayKey.SetDisplayKey(groupDto.DisplayKey);
            }
            return group;
        }

        /// <summary>
        /// Returns black as ARGB for a null or empty string and otherwise parses the text with
        /// ColorHelper.ToRgb.
        /// </summary>
        private static int ToColor(string color)
        {
            if (string.IsNullOrEmpty(color))
                return ClientColorHelper.ToArgb(System.Windows.Media.Colors.Black);
            return ColorHelper.ToRgb(color);
        }
    }
}
