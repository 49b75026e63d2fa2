/*
 * Dialog model that asks for one password. It owns a PasswordBox that its template shows and
 * enables OK whenever the box holds text. The text itself is exposed through Password. Disposal
 * detaches and clears the box.
 */
using EncFSBrowser.Core.Extensions;
using System;
using System.Windows;
using System.Windows.Controls;

namespace EncFSBrowser.CoreUI.Dialogs
{
    public class PasswordInputDialogModel : DialogViewModel
    {
        private PasswordBox _passwordBox;
        public const string PasswordBoxPropertyName = "PasswordBox";

        /// <summary>
        /// The setter is private, and it moves the PasswordChanged subscription so that only the
        /// current box drives OK.
        /// </summary>
        public PasswordBox PasswordBox
        {
            get { return _passwordBox; }
            private set
            {
                if (_passwordBox != value)
                {
                    if (_passwordBox != null)
                        _passwordBox.PasswordChanged -= PasswordChanged;
                    _passwordBox = value;
                    if (_passwordBox != null)
                        _passwordBox.PasswordChanged += PasswordChanged;
                    OnPropertyChanged(PasswordBoxPropertyName);
                }
            }
        }

        public override string ResourceUri
        {
            get { return "pack://application:,,,/CoreUI/Dialogs/PasswordInputDataTemplate.xaml"; }
        }

        /// <summary>
        /// Reads and writes go straight to the box; the model keeps no separate copy of the text.
        /// </summary>
        public string Password
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("PasswordInputDialogModel");
                return PasswordBox.Password;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("PasswordInputDialogModel");
                PasswordBox.Password = value;
            }
        }

        public PasswordInputDialogModel()
        {
            PasswordBox = new PasswordBox();
            Title = "Enter password";
        }

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Rerun on each change in the box, so OK follows the text: empty means OK is disabled,
            // and any character enables it.
            CanExecuteOk = !Password.IsNullOrEmpty();
        }

        /// <summary>
        /// Runs before the base marks the model disposed, so the box can still be cleared here.
        /// Setting the box to null unsubscribes again, and CanExecuteOk is turned off so OK cannot
        /// be used afterwards.
        /// </summary>
        public override void DisposeAdditional()
        {
            if (PasswordBox != null)
            {
                PasswordBox.PasswordChanged -= PasswordChanged;
                PasswordBox.Clear();
                PasswordBox = null;
            }
            CanExecuteOk = false;
        }
    }
}
