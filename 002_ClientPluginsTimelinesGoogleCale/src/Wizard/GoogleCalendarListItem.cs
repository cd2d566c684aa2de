/*
 * Holds one selectable calendar entry for a list, exposing its check state, id, summary, colour
 * brush and description as bindable properties. Each setter stores a new value and raises
 * PropertyChanged with the property's name only when the value differs, so bound views refresh
 * just on real changes.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class GoogleCalendarListItem : INotifyPropertyChanged
	{
		private bool _IsChecked;
		private string _Id;
		private string _Summary;
		private SolidColorBrush _BackgroundColor;
		private string _Description;

		public bool IsChecked
		{
			get
			{
				return this._IsChecked;
			}
			set
			{
				if (this._IsChecked != value)
				{
					this._IsChecked = value;
					this.OnPropertyChanged("IsChecked");
				}
			}
		}

		public string Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				// String inequality compares text, so assigning an equal string raises no
				// notification.
				if (this._Id != value)
				{
					this._Id = value;
					this.OnPropertyChanged("Id");
				}
			}
		}

		public string Summary
		{
			get
			{
				return this._Summary;
			}
			set
			{
				if (this._Summary != value)
				{
					this._Summary = value;
					this.OnPropertyChanged("Summary");
				}
			}
		}

		public SolidColorBrush BackgroundColor
		{
			get
			{
				return this._BackgroundColor;
			}
			set
			{
				// Brushes compare by reference here, so a new brush of the same colour still
				// notifies.
				if (this._BackgroundColor != value)
				{
					this._BackgroundColor = value;
					this.OnPropertyChanged("BackgroundColor");
				}
			}
		}

		public string Description
		{
			get
			{
				return this._Description;
			}
			set
			{
				if (this._Description != value)
				{
					this._Description = value;
					this.OnPropertyChanged("Description");
				}
			}
		}

		protected void OnPropertyChanged (string propertyName) => 
			this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

		/// <summary>
		/// Starting with an empty handler keeps the event non-null, which lets OnPropertyChanged
		/// invoke it without a null check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };
	}
}
