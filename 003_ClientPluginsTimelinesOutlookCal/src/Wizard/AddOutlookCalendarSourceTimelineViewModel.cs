/*
 * Runs the single-page wizard step that creates or edits a timeline backed by local Outlook
 * calendar folders. When the view loads, it lists every calendar folder as a checkable item and,
 * for an edited timeline, restores the saved selection, title, interval and category setting. On
 * Next, it builds the timeline from the checked folders and runs a one-day event import as a
 * trial. The timeline is added to or updated in the shared wizard state only if that import
 * succeeds; otherwise the exception is kept in Error and the connection status is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Holds the update interval as text in whole seconds, so it can bind directly to an input
        /// box; the constructor default "900" is 15 minutes.
        /// </summary>
        private string _updateInterval;
        private string _title;
        private List<OutlookCalendarModelItem> _outlookCalendars;
        private bool _connectionStatusVisible;
        /// <summary>
        /// Holds the last exception thrown while building or trial-importing the timeline, for
        /// display next to the connection status.
        /// </summary>
        private Exception _error;
        private bool _useCategories;

        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get
            {
                return _outlookCalendars;
            }

            set
            {
                if (_outlookCalendars == value)
                {
                    return;
                }

                _outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                {
                    return;
                }

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                {
                    return;
                }

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Computed from OutlookCalendars and not raised by any setter, so OnViewLoaded raises its
        /// change notification itself after filling the list.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        public bool UseCategories
        {
            get { return _useCategories; }
            set
            {
                if (_useCategories == value)
                {
                    return;
                }

                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        /// <summary>
        /// Sets the defaults used for a new timeline. OnViewLoaded overwrites them with the saved
        /// values when a timeline is being edited.
        /// </summary>
        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
            Name = Translation.Current["Outlook Calendar"];
            Title = Translation.Current["Outlook Calendar"];
            UpdateInterval = "900";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Rebuilds the folder list on every load, including reloads, so checked states come
            // only from the steps below.
            OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(x => new OutlookCalendarModelItem{OutlookCalendarFolder = x }).ToList();
            // A lone folder is pre-checked so the user can move on without touching the list.
            if (OutlookCalendars.Count() == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            if (State.EditedTimeline != null)
            {
                // Checks each listed folder whose Id matches a calendar saved in the edited
                // timeline. Saved calendars whose folder no longer exists are simply not shown.
                OutlookCalendars.Where(x => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(y => y.OutlookCalendarId == x.OutlookCalendarFolder.Id)).Each(x => x.IsChecked = true);
                // An empty saved name is shown as translated placeholder text instead of a blank
                // box.
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["<automatically generated name>"] : State.EditedTimeline.DisplayName;
                // For example, a saved interval of 30 minutes has TotalSeconds 1800 and appears as
                // "1800".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        /// <summary>
        /// Runs validation and the trial import through the application dispatcher, so bound
        /// properties are read and set on the UI thread. The returned task yields whether the
        /// wizard may finish.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Any text that is empty or not a whole number, such as "abc" or "1.5", falls
                    // back to 900 seconds. The int.Parse in TryCreateTimeline relies on this
                    // reset.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
                    {
                        UpdateInterval = "900";
                    }

                    if (TryCreateTimeline())
                    {
                        return true;
                    }

                    // Reached both when no calendar is checked and when an exception was caught.
                    // In the first case Error is left unchanged.
                    ConnectionStatusVisible = true;
                    return false;
                });
            });
        }

        private int GetOutlookCalendarColor(string outlookFolderId)
        {
            if (State.EditedTimeline != null)
            {
                // Keeps the color already stored for a calendar that was part of the edited
                // timeline, so editing does not reset colors.
                var item = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(x => x.OutlookCalendarId == outlookFolderId);
                if (item != null)
                {
                    return item.Color;
                }
            }

            // Calendars that are new to the timeline get this fixed RGB color.
            return ColorHelper.RgbValuesToColor(176, 226, 255);
        }

        /// <summary>
        /// Returns true only after the timeline has been fully filled in, the trial import has
        /// returned, and the timeline has been added to or updated in the state.
        /// </summary>
        private bool TryCreateTimeline()
        {
            try
            {
                var outlookCalendars = OutlookCalendars.Where(x => x.IsChecked).Select(x => new OutlookCalendar
                    {Name = x.OutlookCalendarFolder.Name, OutlookCalendarId = x.OutlookCalendarFolder.Id, Color = GetOutlookCalendarColor(x.OutlookCalendarFolder.Id) })
                    .ToList();

                // Saving requires at least one checked calendar; no exception or Error is set in
                // this case.
                if (!outlookCalendars.Any())
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                // A new timeline comes from the factory. When editing, the existing object is
                // changed in place.
                if (State.EditedTimeline == null)
                {
                    timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline) State.EditedTimeline;
                }

                // An empty title falls back to the translated name "Unknown Activities".
                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Unknown Activities"];
                // For example, "900" becomes a TimeSpan of 15 minutes.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 900 : int.Parse(UpdateInterval));
                timeline.UseCategories = UseCategories;
                timeline.OutlookCalendars = outlookCalendars;
                timeline.SourceAddress = "";
                // Imports events from the start of today to the start of tomorrow, using the
                // day-start shift from a settings snapshot. The returned events are not kept; the
                // call only has to complete without throwing for the timeline to be saved.
                OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories, () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(1).Date, _globalAppSettings.GetSnapshot(null, false).GetDayStartShift());
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                // Storing the exception lets the view show why the folders could not be read;
                // false keeps the wizard on this page.
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// There is no further page; together with IsLastPage, this step ends the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
