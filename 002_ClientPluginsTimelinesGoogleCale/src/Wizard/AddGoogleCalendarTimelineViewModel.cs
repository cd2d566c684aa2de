/*
 * Provides a wizard page that links a calendar timeline to a Google account and lets the user
 * choose which calendars it shows. For a new timeline, the authorize command gets a credential
 * under a GUID key made once per page instance, then loads the calendar list under that same key.
 * For an existing timeline, loading the view fetches the list under the timeline's stored key,
 * pre-checks its saved calendars and disables authorization. Moving to the next page runs
 * TrySaveTimeline on the UI dispatcher, which builds or updates the timeline and adds it to, or
 * updates it in, the wizard state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;
    private string title;
    private bool connectionStatusVisible;
    private Exception error;
    private GoogleCalendarListItem[] calendarList;
    private bool calendarListVisible;
    private string connectionErrorHelpTopic;
    private UserCredential credential;
    /// <summary>
    /// Non-null only while StartAuthorization is awaiting AuthorizeAsync; OnCancel reads it to
    /// decide whether there is an attempt to cancel.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// The credential request, the calendar list request and a new timeline's TimelineKey all use
    /// this value, so the saved timeline points at the key the credential was stored under.
    /// </summary>
    private readonly string timelineKey = Guid.NewGuid().ToString();

    public DelegateCommand AuthorizeCommand { get; private set; }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
            {
                return;
            }

            title = value;
            OnPropertyChanged(StringTable.GetString(7322));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value)
            {
                return;
            }

            connectionStatusVisible = value;
            OnPropertyChanged(StringTable.GetString(7606));
            OnPropertyChanged(StringTable.GetString(7453));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value)
            {
                return;
            }

            // Showing happens in the setter, and the equality check above means assigning the same
            // exception object again does not show it twice.
            error = value;
            ViewHelper.ShowError(WindowHost, value);
            OnPropertyChanged(StringTable.GetString(7473));
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => calendarList;
        set
        {
            if (calendarList == value)
            {
                return;
            }

            calendarList = value;
            OnPropertyChanged(StringTable.GetString(7499));
        }
    }

    public bool CalendarListVisible
    {
        get => calendarListVisible;
        set
        {
            if (calendarListVisible == value)
            {
                return;
            }

            calendarListVisible = value;
            OnPropertyChanged(StringTable.GetString(7494));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value)
            {
                return;
            }

            connectionErrorHelpTopic = value;
            OnPropertyChanged(StringTable.GetString(7530));
        }
    }

    /// <summary>
    /// An existing timeline counts as connected without a fresh credential, while a new one needs a
    /// credential; any current Error makes this false.
    /// </summary>
    public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;

    public AddGoogleCalendarTimelineViewModel(
        ITimelineFactory timelineFactory,
        GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;

        Name = Translation.Current[StringTable.GetString(7537)];
        Title = Translation.Current[StringTable.GetString(7537)];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;

        AuthorizeCommand = new DelegateCommand(StartAuthorization);

        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    /// <summary>
    /// Errors from loading the list are caught and routed to Error, because exceptions thrown in an
    /// async void method would not reach a caller.
    /// </summary>
    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        var isNewTimeline = State.EditedTimeline == null;
        if (!isNewTimeline)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current[StringTable.GetString(8169)]
                : State.EditedTimeline.DisplayName;
            try
            {
                await LoadCalendarList();
            }
            catch (Exception exception)
            {
                Error = exception;
            }
        }

        // Runs after the awaited load, so for an existing timeline authorization stays as it was
        // until the list request finishes or fails.
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    /// <summary>
    /// Cancellation is swallowed and leaves credential and Error untouched. The list load below
    /// runs after authorization however it ended, and its failures also go to Error.
    /// </summary>
    private async void StartAuthorization()
    {
        Error = null;
        try
        {
            IsRefreshing = true;

            cancellationTokenSource = new CancellationTokenSource();
            ShowCancelButton = true;

            await AuthorizeAsync(cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // A failed attempt drops any earlier credential, so ConnectionSuccessful turns false
            // and TrySaveTimeline refuses a new timeline.
            credential = null;
            Error = exception;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            cancellationTokenSource = null;
        }

        try
        {
            await LoadCalendarList();
        }
        catch (Exception exception)
        {
            Error = exception;
        }

        // The notification and the status display come only after both authorization and list
        // loading have finished.
        OnPropertyChanged(StringTable.GetString(8091));
        ConnectionStatusVisible = true;
    }

    /// <summary>
    /// For an edited timeline, items whose Id is in CalendarsToShow are checked; with saved ids "a"
    /// and "c" and a list of a, b, c, the items a and c are checked and b is not.
    /// </summary>
    private async Task LoadCalendarList()
    {
        if (State.EditedTimeline == null)
        {
            CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
        }
        else
        {
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

            if (timeline.CalendarsToShow != null)
            {
                CalendarList.Each(googleCalendarListItem =>
                {
                    if (timeline.CalendarsToShow.Contains(googleCalendarListItem.Id))
                    {
                        googleCalendarListItem.IsChecked = true;
                    }
                });
            }
        }

        CalendarListVisible = true;
    }

    /// <summary>
    /// TrySaveTimeline sets bindable properties and may show errors, so it is marshalled to the UI
    /// thread; the background task only waits for its result.
    /// </summary>
    public override Task<bool> CanMoveToNextPage() =>
        Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(TrySaveTimeline));

    private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
    {
        credential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
        return credential != null;
    }

    /// <summary>
    /// A new timeline without a credential returns false with no error shown. For an existing
    /// timeline, the display name and interval are written to the edited object before the calendar
    /// check, so they stay changed even when false is returned.
    /// </summary>
    private bool TrySaveTimeline()
    {
        // Hidden during the save and shown again only on the no-calendar path below.
        ConnectionStatusVisible = false;

        GoogleCalendarTimeline timeline;
        if (State.EditedTimeline == null)
        {
            if (credential == null)
            {
                return false;
            }

            timeline = (GoogleCalendarTimeline)timelineFactory.Create(
                StringTable.GetString(6804),
                StringTable.GetString(6835));
            timeline.TimelineKey = timelineKey;
            timeline.SourceTypeName = StringTable.GetString(6804);
            timeline.SourceAddress = string.Empty;
        }
        else
        {
            timeline = (GoogleCalendarTimeline)State.EditedTimeline;
        }

        timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[StringTable.GetString(6875)] : Title;
        timeline.UpdateInterval = TimeSpan.FromMinutes(DataTables.GetDouble(0));
        // A list that was never loaded counts as having no checked calendars.
        var checkedCalendars = CalendarList?.Where(item => item.IsChecked).ToArray() ?? [];
        if (!checkedCalendars.Any())
        {
            Error = new ArgumentException(StringTable.GetString(6910));
            ConnectionStatusVisible = true;
            return false;
        }

        timeline.CalendarsToShow = checkedCalendars.Select(item => item.Id).ToArray();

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

    /// <summary>
    /// The wizard ends on this page, so there is no next page to return.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;

    /// <summary>
    /// Acts only while an authorization is running: it cancels the token, disposes the source and
    /// asks for the window to close. StartAuthorization's finally block then clears the field.
    /// </summary>
    protected override void OnCancel()
    {
        if (cancellationTokenSource != null)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
