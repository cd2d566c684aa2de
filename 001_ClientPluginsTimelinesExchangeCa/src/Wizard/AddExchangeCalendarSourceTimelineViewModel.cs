/*
 * View model for a single-page wizard that tests a connection to an Office 365 calendar by
 * silently refreshing an authentication token and then fetching today's calendar items as a probe.
 * The outcome is kept in bindable properties: IsAuthSuccess, or Error together with a visible
 * connection status. When an existing timeline is being edited, OnViewLoaded copies its title,
 * interval and stored credentials, then runs the same test automatically. Each test creates a
 * CancellationTokenSource that OnCancel uses to abort it and close the wizard. CanMoveToNextPage
 * runs its validation on the UI dispatcher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Authentication _authentication;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly IPE _passwordEncryptor;
    private readonly GlobalAppSettings _globalAppSettings;
    /// <summary>
    /// Stays false for a new timeline and is set true when an existing one is loaded; its negation
    /// is passed to RefreshTokenSilentlyAsync.
    /// </summary>
    private bool _isGlobalConnection;
    private string _updateInterval;
    private string _title;
    private bool _isConnectionStatusVisible;
    private bool _isAuthSuccess;
    private Exception _error;
    private string _connectionErrorHelpTopic;
    /// <summary>
    /// Non-null only while a connection test is running, which is how OnCancel knows whether there
    /// is anything to cancel.
    /// </summary>
    private CancellationTokenSource _cts;

    public DelegateCommand TestConnectionCommand { get; set; }

    public string UpdateInterval
    {
        get => _updateInterval;
        set
        {
            if (_updateInterval == value)
                return;
            _updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value)
                return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _isConnectionStatusVisible;
        set
        {
            if (_isConnectionStatusVisible == value)
                return;
            _isConnectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public bool IsAuthSuccess
    {
        get => _isAuthSuccess;
        set
        {
            if (_isAuthSuccess == value)
                return;
            _isAuthSuccess = value;
            OnPropertyChanged(nameof(IsAuthSuccess));
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value)
                return;
            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => _connectionErrorHelpTopic;
        set
        {
            if (_connectionErrorHelpTopic == value)
                return;
            _connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, 
        ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
        Office365Authentication authentication, 
        Office365CalendarService office365CalenderService, IPE passwordEncryptor, GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _authentication = authentication;
        _office365CalenderService = office365CalenderService;
        _passwordEncryptor = passwordEncryptor;
        _globalAppSettings = globalAppSettings;
        Name = Translation.Current["AddExchangeCalendarSource.AddExchangeCalendar"];
        Title = Translation.Current["AddExchangeCalendarSource.AddExchangeCalendar"];
        // Kept as a string so the view can bind free text; CanMoveToNextPageInternal repairs
        // values that are not whole numbers.
        UpdateInterval = ExchangeCalendarManagerConstants.DefaultUpdateIntervalInSeconds.ToString();
        HelpTopic = WebTopics.HelpAddExchangeTimeline;
        IsAuthSuccess = false;
        TestConnectionCommand = new DelegateCommand(ExecuteAuthentication) { CanExecute = true };
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        if (State.EditedTimeline != null)
        {
            Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current["AddExchangeCalendarSource.DefaultTimelineName"];
            // Assumes every edited timeline on this page is an ExchangeCalendarTimeline; any other
            // type throws InvalidCastException here.
            var editTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            // Stored credentials are copied only when the timeline holds an access token.
            if (editTimeline.AccessToken is not null)
            {
                _credentials.SetGlobalCredentialsFromTimelineOptions(editTimeline);
            }
            // For example, a 300-second interval becomes "300", while 90.5 seconds becomes "90.5",
            // which later fails int.TryParse and is reset to the default.
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            _isGlobalConnection = true;
            ExecuteAuthentication();
        }
    }

    /// <summary>
    /// Declared async void for use as a command handler, so every exception is caught below and
    /// none escapes to the caller.
    /// </summary>
    private async void ExecuteAuthentication()
    {
        // Clears the previous result so a stale error is not shown during the new attempt.
        Error = null;
        ConnectionStatusVisible = false;
        try
        {
            IsRefreshing = true;

            _cts = new CancellationTokenSource();
            ShowCancelButton = true;

            // ConfigureAwait(false) lets the rest of this method continue off the UI thread, so
            // the property setters below may raise PropertyChanged from a worker thread.
            await _authentication.RefreshTokenSilentlyAsync(!_isGlobalConnection, _cts.Token).ConfigureAwait(false);

            // Start and end are both today's date; the items are not used, and a successful call
            // only proves the token works.
            var items = await _office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);
            IsAuthSuccess = true;
        }
        catch (Exception ex)
        {
            Error = ex;
            ApplicationLog.WriteError(ex);
            // A failed test resets success and shows the status panel with the captured exception.
            IsAuthSuccess = false;
            ConnectionStatusVisible = true;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            // Once cleared, OnCancel does nothing until the next test starts.
            _cts = null;
        }
    }

    /// <summary>
    /// The validation sets bound properties, so it is marshalled to the UI thread while the caller
    /// still receives a task.
    /// </summary>
    public override Task<bool> CanMoveToNextPage() => Task.Run(() => Application.Current.Dispatcher.Invoke(CanMoveToNextPageInternal));

    /// <summary>
    /// When editing, the timeline keeps its own color; a new one gets RGB 46, 134, 222.
    /// </summary>
    private int GetRepositoryColor() => State.EditedTimeline != null ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(46, 134, 222);

    /// <summary>
    /// There is no next page, so this page is also the last.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        // With no test running, this override does nothing and does not close the wizard.
        if (_cts != null)
        {
            _cts.Cancel();
            _cts.Dispose();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }

    private bool CanMoveToNextPageInternal()
    {
        // For example, "" or "abc" is replaced by the default, while "600" is kept.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
            UpdateInterval = ExchangeCalendarManagerConstants.DefaultUpdateIntervalInSeconds.ToString();

        if (IsAccountConfigurationValid())
            return true;
        // Shows the status panel so the user can see why the wizard cannot continue.
        ConnectionStatusVisible = true;
        return false;
    }
}
