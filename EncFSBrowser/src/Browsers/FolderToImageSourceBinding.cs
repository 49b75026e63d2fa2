/*
 * Supplies a folder's tree icon from XAML as a multi-binding: one binding to the folder object and
 * three to its IsLocked, IsEncrypted and IsEncryptionRoot flags, all under the same base path.
 * Only the folder value decides which icon is shown. The flag bindings are there so that a change
 * notification on any of them makes WPF run the converter again and pick a new icon.
 */
using EncFSBrowser.Core.Extensions;
using EncFSBrowser.DataObjects;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EncFSBrowser.Browsers
{
    class FolderToImageSourceBinding : MarkupExtension
    {
        public string Path
        {
            get { return _path; }
            set
            {
                if (_path != value)
                {
                    _path = value;
                    UpdateBindingPaths();
                }
            }
        }

        private class FolderToImageSourceConverter : IMultiValueConverter
        {
            /// <summary>
            /// Picks one of four icons in priority order: a locked folder shows the lock icon, an
            /// unlocked encryption root the unlock icon, any other encrypted folder the folder-lock
            /// icon, and anything else the plain folder. Returns null when the first value is not a
            /// Folder or the target is not ImageSource. A new BitmapImage is built on each call,
            /// and its source has to be set between BeginInit and EndInit.
            /// </summary>
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var folder = (values.Length > 0 ? values[0] : null) as Folder;
                if (folder != null && targetType == typeof(ImageSource))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    if (folder.IsLocked)
                        image.UriSource = new Uri("pack://application:,,,/Icons/AxialisWebMini/Lock.png");
                    else if (folder.IsEncryptionRoot)
                        image.UriSource = new Uri("pack://application:,,,/Icons/AxialisWebMini/Unlock.png");
                    else if (folder.IsEncrypted)
                        image.UriSource = new Uri("pack://application:,,,/Icons/AxialisWebMini/Folder-Lock.png");
                    else
                        image.UriSource = new Uri("pack://application:,,,/Icons/AxialisWebMini/Folder.png");
                    image.EndInit();
                    return image;
                }
                return null;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                // Icons flow one way only, from folder to image.
                throw new NotSupportedException();
            }
        }

        public FolderToImageSourceBinding()
            : this(null)
        {
        }
        
        public FolderToImageSourceBinding(string path)
        {
            _combinedBinding = new MultiBinding();
            _combinedBinding.Converter = new FolderToImageSourceConverter();

            _folderBinding = new Binding();
            _combinedBinding.Bindings.Add(_folderBinding);

            _isLockedBinding = new Binding();
            _combinedBinding.Bindings.Add(_isLockedBinding);

            _isEncryptedBinding = new Binding();
            _combinedBinding.Bindings.Add(_isEncryptedBinding);

            _isEncryptionRootBinding = new Binding();
            _combinedBinding.Bindings.Add(_isEncryptionRootBinding);

            _path = path;
            UpdateBindingPaths();
            
        }

        /// <summary>
        /// Hands back what the inner MultiBinding produces, so the paths in effect are the ones set
        /// before XAML asks for the value.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _combinedBinding.ProvideValue(serviceProvider);
        }

        /// <summary>
        /// With Path "Content" the bindings read Content, Content.IsLocked, Content.IsEncrypted and
        /// Content.IsEncryptionRoot. A null or empty Path binds the data context itself and its
        /// flags directly.
        /// </summary>
        private void UpdateBindingPaths()
        {
            if (!Path.IsNullOrEmpty())
            {
                _folderBinding.Path = new PropertyPath(Path);
                _isLockedBinding.Path = new PropertyPath(string.Format("{0}.IsLocked", Path));
                _isEncryptedBinding.Path = new PropertyPath(string.Format("{0}.IsEncrypted", Path));
                _isEncryptionRootBinding.Path = new PropertyPath(string.Format("{0}.IsEncryptionRoot", Path));
            }
            else
            {
                _folderBinding.Path = new PropertyPath(string.Empty);
                _isLockedBinding.Path = new PropertyPath("IsLocked");
                _isEncryptedBinding.Path = new PropertyPath("IsEncrypted");
                _isEncryptionRootBinding.Path = new PropertyPath("IsEncryptionRoot");
            }
        }

        private string _path;

        private MultiBinding _combinedBinding;
        private Binding _folderBinding;
        private Binding _isLockedBinding;
        private Binding _isEncryptedBinding;
        private Binding _isEncryptionRootBinding;
    }
}
