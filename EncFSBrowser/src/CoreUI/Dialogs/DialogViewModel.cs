/*
 * Base for dialog view models shown in a DialogWindow. It tracks whether OK is allowed, holds the
 * title, and lets subclasses hook into accept, cancel and disposal. Subclasses set CanExecuteOk as
 * their input changes, and the CanExecuteOkChanged event lets the window refresh its OK button.
 * ResourceUri names the XAML resource the window merges to display the model.
 */
using EncFSBrowser.Core.Notifiers;
using System;
using System.Windows;

namespace EncFSBrowser.CoreUI.Dialogs
{
    public abstract class DialogViewModel : PropertyChangedNotifier, IDisposable
    {
        private bool _canExecuteOk;
        public const string CanExecuteOkPropertyName = "CanExecuteOk";

        private string _title;
        private const string TitlePropertyName = "Title";

        public abstract string ResourceUri { get; }
        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// Only a real change raises anything, and the dedicated event fires before
        /// PropertyChanged.
        /// </summary>
        public bool CanExecuteOk
        {
            get { return _canExecuteOk; }
            set
            {
                if (_canExecuteOk != value)
                {
                    _canExecuteOk = value;
                    OnCanExecuteOkChanged();
                    OnPropertyChanged(CanExecuteOkPropertyName);
                }
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(TitlePropertyName);
                }
            }
        }

        public DialogViewModel()
        {
            Title = "Dialog";
        }

        /// <summary>
        /// Shows a new modal window for this model and blocks until it closes; a null dialog result
        /// counts as false.
        /// </summary>
        public bool ShowDialog()
        {
            if (IsDisposed)
                throw new ObjectDisposedException("DialogViewModel");
            return new DialogWindow
            {
                ViewModel = this
            }.ShowDialog() ?? false;
        }

        /// <summary>
        /// An override that returns false keeps the window open when OK is pressed.
        /// </summary>
        public virtual bool ExecuteOk()
        {
            return true;
        }

        public virtual void ExecuteCancel()
        {
        }

        public event EventHandler<EventArgs> CanExecuteOkChanged;

        public void OnCanExecuteOkChanged()
        {
            EventHandler<EventArgs> handler = CanExecuteOkChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// A second call does nothing. DisposeAdditional runs before IsDisposed is set, so
        /// overrides can still use members that guard on it.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsDisposed)
                return;
            DisposeAdditional();
            IsDisposed = true;
        }

        public virtual void DisposeAdditional()
        {
        }
    }
}
