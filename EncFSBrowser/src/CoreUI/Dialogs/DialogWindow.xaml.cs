/*
 * A modal window that hosts any DialogViewModel. The model becomes the window's content, its
 * resource dictionary is merged in, and the OK and Cancel buttons are wired to it. OK is enabled
 * according to the model's CanExecuteOk and is refreshed by the model's CanExecuteOkChanged event.
 * The window subscribes to that event while the model is attached and drops the subscription on
 * close.
 */
using EncFSBrowser.Core.Commands;
using EncFSBrowser.CoreUI.Extensions;
using System;
using System.Windows;

namespace EncFSBrowser.CoreUI.Dialogs
{
    public partial class DialogWindow : Window
    {
        private DialogViewModel _viewModel;

        public DialogViewModel ViewModel
        {
            get { return _viewModel; }
            set
            {
                // Swapping models moves the event subscription and refreshes both commands. If the
                // window is already shown, focus moves to the first control; before loading,
                // WindowLoaded does that instead.
                if (_viewModel != value)
                {
                    UnregisterViewModel(_viewModel);
                    _viewModel = value;
                    _content.Content = _viewModel;
                    RegisterViewModel(_viewModel);
                    InvalidateCommands();
                    if (IsLoaded)
                        this.MoveFocusFirst();
                }
            }
        }

        public DialogWindow()
        {
            InitializeComponent();
            // OK is enabled only while a model is attached and allows it; Cancel gets no
            // can-execute callback.
            _btnOk.Command = new DelegateCommand(p => CanExecuteOk(),
                p => ExecuteOk());
            _btnCancel.Command = new DelegateCommand(p => ExecuteCancel());
            Loaded += WindowLoaded;
            // Dropping the subscription on close keeps the model from holding a reference to this
            // window.
            Closed += (sender, e) => UnregisterViewModel(_viewModel);
            DataContext = this;
        }

        private void RegisterViewModel(DialogViewModel viewModel)
        {
            if (viewModel != null)
            {
                // The dictionary is loaded from the model's pack URI and merged so its resources
                // apply within this window.
                ResourceDictionary res = new ResourceDictionary();
                res.Source = new Uri(viewModel.ResourceUri);
                Resources.MergedDictionaries.Add(res);
                viewModel.CanExecuteOkChanged += CanExecuteOkChanged;
            }
        }

        private void UnregisterViewModel(DialogViewModel viewModel)
        {
            if (viewModel != null)
            {
                viewModel.CanExecuteOkChanged -= CanExecuteOkChanged;
            }
        }

        private void CanExecuteOkChanged(object sender, EventArgs e)
        {
            ((DelegateCommand)_btnOk.Command).InvalidateCanExecute();
        }

        private void InvalidateCommands()
        {
            ((DelegateCommand)_btnOk.Command).InvalidateCanExecute();
            ((DelegateCommand)_btnCancel.Command).InvalidateCanExecute();
        }

        private bool CanExecuteOk()
        {
            return ViewModel != null && ViewModel.CanExecuteOk;
        }

        /// <summary>
        /// Setting DialogResult closes the modal window and makes ShowDialog return true; a model
        /// whose ExecuteOk returns false keeps the window open.
        /// </summary>
        private void ExecuteOk()
        {
            if (ViewModel == null)
                throw new InvalidOperationException();
            if (ViewModel.ExecuteOk())
                DialogResult = true;
        }

        /// <summary>
        /// Cancel always closes with false, after giving the model a chance to react.
        /// </summary>
        private void ExecuteCancel()
        {
            if (ViewModel != null)
                ViewModel.ExecuteCancel();
            DialogResult = false;
        }

        /// <summary>
        /// Runs once, because the handler removes itself so later Loaded events do not move focus
        /// again.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            this.MoveFocusFirst();
            Loaded -= WindowLoaded;
        }
    }
}
