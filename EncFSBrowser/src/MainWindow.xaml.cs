/*
 * Shows a view model as the content of the window's _content control, lets callers merge extra
 * resource dictionaries, and disposes the view model when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EncFSBrowser
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const string ViewModelPropertyName = "ViewModel";

        public object ViewModel
        {
            get { return _content.Content; }
            set { _content.Content = value; }
        }

        public MainWindow()
        {
            InitializeComponent();
            Closed += MainWindow_Closed;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Only view models that implement IDisposable are disposed; others are left as they
            // are.
            var viewModelAsDisposable = ViewModel as IDisposable;
            if (viewModelAsDisposable != null)
            {
                viewModelAsDisposable.Dispose();
            }
        }

        public void AddResources(string resourceUri)
        {
            var newResource = new ResourceDictionary();
            // Setting Source loads the dictionary from the given URI, such as a pack URI, before
            // it is merged.
            newResource.Source = new Uri(resourceUri);
            Resources.MergedDictionaries.Add(newResource);
        }
    }
}
