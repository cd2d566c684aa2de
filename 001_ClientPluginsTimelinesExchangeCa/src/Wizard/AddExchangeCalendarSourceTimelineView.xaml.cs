/*
 * Code-behind for a wizard view control; its constructor only builds the layout declared in the
 * matching XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

/// <summary>
/// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddExchangeCalendarSourceTimelineView : Finkit.ManicTime.Client.Main.Views.ViewControl
{
    public AddExchangeCalendarSourceTimelineView() => InitializeComponent();
}
