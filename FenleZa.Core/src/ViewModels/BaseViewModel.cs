/*
 * Gives every view model a shared base: an output console of coloured lines, a navigation service,
 * a sequence number, and a check against the locked directory. The generic subclass adds the
 * parameter-and-result contract that dialog view models use to receive input and return a value
 * when closed.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using FenleZa.Core.Models;
using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace FenleZa.Core.ViewModels
{
    public abstract class BaseViewModel : MvxNavigationViewModel
    {
        private ObservableCollection<OutputConsoleLine> _consoleText = new ObservableCollection<OutputConsoleLine>();

        protected readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// Sequence number of this instance, copied from the static counter when it is constructed.
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Shared by all subclasses. For example, the third view model built in the process gets a
        /// Count of 3.
        /// </summary>
        private static int _count;

        protected BaseViewModel(ILoggerFactory logFactory, IMvxNavigationService navigationService) : base (logFactory, navigationService)
        {
            _count++;
            Count = _count;
            _navigationService = navigationService;
        }
        public ObservableCollection<OutputConsoleLine> ConsoleText
        {
            get { return _consoleText; }
            set
            {
                // Replacing the whole collection raises a notice. Adding lines relies on the
                // collection's own change events.
                _consoleText = value;
                RaisePropertyChanged(() => ConsoleText);
            }
        }
        public virtual void ErrorHandler(object sender, EventArgs e)
        {
            var text = e.ToString();
            // The event's text is formatted before the dispatch. The red console line is then
            // added on the main thread.
            AsyncDispatcher.ExecuteOnMainThreadAsync(() => ConsoleWriteLine(text, "Red"), true);
        }

        /// <summary>
        /// False, with the reason given to report (else the console), for a path outside the locked
        /// directory.
        /// </summary>
        protected bool FileAccessAllowed(string path, Action<string> report = null)
        {
            // The stored settings make the decision. On refusal, the message naming the locked
            // directory goes to the report callback when one is given, and otherwise becomes a red
            // console line.
            if (Globals.ProgToolSettings.CheckLockedDirectory(path))
            {
                return true;
            }
            (report ?? (text => ConsoleWriteLine(text, "Red")))($"File access is locked to {Globals.ProgToolSettings.StoredAppSettings.LockedDirectory}");
            return false;
        }

        public void ConsoleWriteLine()
        {
            // Adds an empty black line as a spacer.
            ConsoleText.Add(new OutputConsoleLine { Color = "Black", Line = "" });
        }
        public void ConsoleWriteLine(string text, string color)
        {
            ConsoleText.Add(new OutputConsoleLine { Color = color, Line = text });
        }
        public void ConsoleWriteLine(System.Collections.Generic.List<string> text, string color)
        {
            // Writes one console line per string, all in the same colour. An empty list adds
            // nothing.
            foreach (string line in text)
            {
                ConsoleText.Add(new OutputConsoleLine { Color = color, Line = line });
            }
        }
    }
    /// <summary>
    /// Requires each dialog-style view model to take a starting parameter in Prepare and to produce
    /// a result when it is closed.
    /// </summary>
    public abstract class BaseViewModel<TParameter, TResult>
        : BaseViewModel,
            IMvxViewModel<TParameter, TResult>
        where TParameter : class
        where TResult : class
    {
        public abstract void Prepare(TParameter parameter);

        protected BaseViewModel(ILoggerFactory logFactory, IMvxNavigationService navigationService) : base (logFactory, navigationService)
        {

        }

        /// <summary>
        /// Completion source required by the MvvmCross interface. The navigation service completes
        /// it with the result passed to Close, and that is how a dialog's result reaches the
        /// caller.
        /// </summary>
        public TaskCompletionSource<object> CloseCompletionSource { get; set; }
    }
}
