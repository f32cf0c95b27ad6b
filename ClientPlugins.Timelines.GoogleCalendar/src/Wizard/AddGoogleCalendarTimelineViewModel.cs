/*
 * Runs the one page of a wizard that connects a timeline to Google Calendar, either creating a new
 * timeline or editing an existing one. For a new timeline, the Authorize command gets a credential
 * under a freshly generated key and then loads that key's calendar list. For an edited timeline,
 * the list loads when the view loads, using the timeline's stored key, and the calendars it
 * already shows are pre-checked. Moving forward builds or reuses the timeline, fills in its name,
 * a ten-minute update interval and the checked calendar ids, then passes it to State.AddTimeline
 * or State.UpdateTimeline. Failures are stored in Error, whose setter also shows them in a dialog.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// The wizard has only this page: GetNextPage returns null and IsLastPage is true, so
    /// CanMoveToNextPage is where the timeline is committed.
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory mTimelineFactory;

        private readonly GoogleCalendarService mGoogleCalendarService;

        private DelegateCommand mAuthorizeCommand;

        #region Group

        private string mTitle;

        private bool mConnectionStatusVisible;

        private Exception mError;

        private GoogleCalendarListItem[] mCalendarList;

        private bool mCalendarListVisible;

        #endregion

        private UserCredential mUserCredential;

        /// <summary>
        /// Created once per view model and used both to request the credential and to list
        /// calendars, so a new timeline stores the same key its credential was requested under.
        /// </summary>
        private readonly string mTimelineKey = Guid.NewGuid().ToString();

        /// <summary>
        /// Holds a value only while Authorize is awaiting the credential, so OnCancel can tell
        /// whether an authorization is running.
        /// </summary>
        private CancellationTokenSource mCancelationTokenSource;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            mTimelineFactory = timelineFactory;
            mGoogleCalendarService = googleCalendarService;

            // Name and Title start with the same localized text; Title can then change and later
            // becomes the timeline's DisplayName.
            Name = Title = Translation.Current["ADD_GOOGLE"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(Authorize);
        }

        public DelegateCommand AuthorizeCommand
        {
            get
            {
                return mAuthorizeCommand;
            }
            private set
            {
                mAuthorizeCommand = value;
            }
        }

        public string Title
        {
            get
            {
                return mTitle;
            }
            set
            {
                if (mTitle == value)
                {
                    return;
                }

                mTitle = value;

                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return mConnectionStatusVisible;
            }
            set
            {
                if (mConnectionStatusVisible == value)
                {
                    return;
                }

                mConnectionStatusVisible = value;

                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful has no setter of its own, so its change is raised here to
                // refresh its bindings when the status is shown.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get
            {
                return mError;
            }
            set
            {
                if (mError == value)
                {
                    return;
                }

                mError = value;

                // The dialog is shown on every change and before listeners are notified; assigning
                // the same exception again does nothing, including showing no dialog.
                ViewHelper.ShowError(WindowHost, mError, null);

                OnPropertyChanged(nameof(Error));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get
            {
                return mCalendarList;
            }
            set
            {
                if (mCalendarList == value)
                {
                    return;
                }

                mCalendarList = value;

                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get
            {
                return mCalendarListVisible;
            }
            set
            {
                if (mCalendarListVisible == value)
                {
                    return;
                }

                mCalendarListVisible = value;

                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // Needs something to be connected (an edited timeline or a credential) and no
                // recorded error. For example, a new timeline with a credential whose calendar
                // list failed to load gives false.
                return State.EditedTimeline != null || mUserCredential != null
                    ? Error == null
                    : false;
            }
        }

        /// <summary>
        /// async void because it overrides a void hook; failures loading an edited timeline's
        /// calendars land in Error rather than escaping.
        /// </summary>
        public async override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var state = State;
            var isNewTimeline = state.EditedTimeline == null;

            if (!isNewTimeline)
            {
                // An edited timeline with an empty display name falls back to the localized
                // default title.
                Title = string.IsNullOrEmpty(state.EditedTimeline.DisplayName) ? Translation.Current["ADD_GOOGLE"] : state.EditedTimeline.DisplayName;

                try
                {
                    await ContinueAfterAuthorization();
                }
                catch (Exception exception)
                {
                    Error = exception;
                }
            }

            // Only new timelines can be authorized here; an edited timeline reuses the key it
            // already stores.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Cancellation is swallowed without clearing the credential, while other failures clear it
        /// and record the error. The calendar list is requested in either case, and any failure
        /// from that step also goes to Error.
        /// </summary>
        private async void Authorize()
        {
            IsRefreshing = true;
            ShowCancelButton = true;
            mCancelationTokenSource = new CancellationTokenSource();

            try
            {
                await AuthorizeAsync(mCancelationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                mUserCredential = null;
                Error = exception;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a cancel after authorization has finished no longer triggers
                // OnCancel's cancel-and-close path.
                mCancelationTokenSource = null;
            }

            try
            {
                await ContinueAfterAuthorization();
            }
            catch (Exception exception)
            {
                Error = exception;
            }

            // mUserCredential is a plain field, and ConnectionStatusVisible may already be true so
            // its setter would raise nothing, so the derived flag is raised explicitly.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task ContinueAfterAuthorization()
        {
            // Null for a new timeline, which chooses the wizard's own key below.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;

            CalendarList = (timeline == null)
                ? await mGoogleCalendarService.GetCalendarList(mTimelineKey)
                : await mGoogleCalendarService.GetCalendarList(timeline.TimelineKey);

            // Only ids found in CalendarsToShow are checked; every other item keeps the state the
            // service returned.
            if (timeline != null && timeline.CalendarsToShow != null)
            {
                CalendarList.Each(c =>
                {
                    if (timeline.CalendarsToShow.Contains(c.Id)) { c.IsChecked = true; }
                });
            }

            CalendarListVisible = true;
        }

        public override bool CanMoveToNextPage()
        {
            // This check has side effects: each call validates the page and, on success, adds or
            // updates the timeline.
            return OnMovedForward();
        }

        private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
        {
            mUserCredential = await mGoogleCalendarService.GetCredentialsAsync(mTimelineKey, cancellationToken);

            return mUserCredential != null;
        }

        private bool OnMovedForward()
        {
            // The status is hidden while validating and shown again only when no calendar is
            // checked.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // Only creation needs a credential; editing goes straight to updating the existing
                // timeline.
                if (mUserCredential == null)
                {
                    //Avoid move if not authorized
                    return false;
                }

                //Creation
                timeline = (GoogleCalendarTimeline)mTimelineFactory.Create(GoogleCalendarLoaderPlugin.SourceTypeName, "CLASS_TIMELINE_GOOGLECALENDAR");
                timeline.SourceTypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
                timeline.TimelineKey = mTimelineKey;
                timeline.SourceAddress = "";
            }
            else
            {
                //Editing
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["ADD_GOOGLE"];
            // Always set to ten minutes, replacing any interval an edited timeline had.
            timeline.UpdateInterval = TimeSpan.FromMinutes(10);

            // A list that never loaded counts as empty, so it ends in the no-calendar error.
            var checkedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(c => c.IsChecked).ToArray();
            if (!checkedCalendars.Any())
            {
                Error = new ArgumentException("ERROR_CONNECTING_TO_GOOGLE");
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = (from c in checkedCalendars
                                        select c.Id).ToArray();

            // Uses the same EditedTimeline test as above to choose between adding and updating.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline.Invoke(timeline);
            }
            else
            {
                State.UpdateTimeline.Invoke(timeline);
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while authorization is running: cancelling the token makes the awaited call
        /// throw OperationCanceledException, which Authorize swallows, and then a close with Cancel
        /// is requested.
        /// </summary>
        protected override void OnCancel()
        {
            if (mCancelationTokenSource != null)
            {
                mCancelationTokenSource.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
