// Stand-in for the host's wizard bases and view helpers. ViewControl, a WPF UserControl, is the
// stand-in's only WPF type; the view-model bases are plain classes.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public enum MessageButtons
    {
        Cancel
    }

    public static class ViewHelper
    {
        /// <summary>The stand-in has no window to show the error in: it logs it.</summary>
        public static void ShowError(object windowHost, Exception exception)
        {
            if (exception != null)
                ApplicationLog.WriteError(exception);
        }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public Action<Timeline> AddTimeline { get; set; }

        public Action<Timeline> UpdateTimeline { get; set; }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public event Action<MessageButtons> CloseRequested = delegate { };

        public TState State { get; set; }

        public object WindowHost { get; set; }

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public bool IsRefreshing { get; set; }

        public bool ShowCancelButton { get; set; }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : System.Windows.Input.ICommand
    {
        private bool _canExecute;

        public event EventHandler CanExecuteChanged = delegate { };

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        bool System.Windows.Input.ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}
