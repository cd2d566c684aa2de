/*
 * Code-behind for the add-Google-Calendar-timeline wizard view; the constructor only loads the
 * XAML, and EmptyFields holds the message shown for a required field left empty.
 */
using Finkit.ManicTime.Client.Main.Views;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public const string EmptyFields = "This field is required.";

        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}
