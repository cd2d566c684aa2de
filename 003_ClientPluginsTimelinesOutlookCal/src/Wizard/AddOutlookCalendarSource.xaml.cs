/*
 * Contains the wizard view's code-behind and a bindable item that pairs an Outlook calendar folder
 * with a checked flag. Both setters return early when the new value equals the current one, so
 * PropertyChanged fires only for real changes. This stops bound controls from getting redundant
 * notifications.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddOutlookCalendarSource.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }

    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendar;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return _outlookCalendar; }
            set
            {
                if (_outlookCalendar == value) return;
                _outlookCalendar = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // This invokes the handler with no null check. That works because the event starts
            // with an empty delegate.
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The empty delegate keeps the event non-null when there are no subscribers, so raising it
        /// never needs a check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
