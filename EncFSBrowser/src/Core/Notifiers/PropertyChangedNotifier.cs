using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EncFSBrowser.Core.Extensions;

namespace EncFSBrowser.Core.Notifiers
{
    /// <summary>
    /// Property changed notifier that can notify mulitple changes at once.
    /// </summary>
    public class PropertyChangedNotifier : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed event.
        /// </summary>
        /// <param name="propertyNames">The names of the properties that changed.</param>
        protected void OnPropertyChanged(params string[] propertyNames)
        {
            // The cast selects the IEnumerable overload. Without it, a string[] argument binds
            // back to this params overload and recurses forever.
            OnPropertyChanged(propertyNames as IEnumerable<string>);
        }

        /// <summary>
        /// Raises the property changed event.
        /// </summary>
        /// <param name="propertyNames">The names of the properties that changed.</param>
        protected void OnPropertyChanged(IEnumerable<string> propertyNames)
        {
            // Null is rejected before the subscriber check, so it throws even when nothing
            // listens.
            if (propertyNames == null)
            {
                throw new ArgumentNullException("propertyNames");
            }

            // Copied to a local so a handler removed from another thread after the null check
            // cannot leave a null delegate to invoke.
            var eh = PropertyChanged;
            if (eh != null)
            {
                propertyNames.ForEach(p => eh(this, new PropertyChangedEventArgs(p)));
            }
        }
    }
}
