/*
 * Sets the application up at startup. It first installs the factory that EncFSVolumeBuilder uses
 * to turn a root path into a file provider. It then builds the folder browser view model rooted at
 * the drives and shows it in the main window. The factory is assigned before the view model
 * exists, so it is in place for anything that view model builds.
 */
using EncFS;
using EncFSBrowser.Browsers;
using EncFSFileProvider;
using EncFSFileProvider.GoogleDrive;
using EncFSRemoteFileProvider;
using System;
using System.IO;
using System.Windows;

namespace EncFSBrowser
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            EncFSVolumeBuilder.GetEncFSFileProvider = rootPath =>
            {
                // Only absolute, well-formed URIs are matched by scheme; anything else, such as a
                // plain path like C:\Data, falls through to the combined provider below.
                if (Uri.IsWellFormedUriString(rootPath, UriKind.Absolute))
                {
                    var uri = new Uri(rootPath);
                    if (uri.Scheme == "file")
                    {
                        return new EncFSLocalFileProvider(new DirectoryInfo(uri.LocalPath));
                    }
                    else if (uri.Scheme == "gdrive")
                    {
                        return new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(uri);
                    }
                    else if (uri.Scheme == "gdrive2")
                    {
                        return new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(uri);
                    }
                    else
                    {
                        // Any other absolute URI scheme, for example http, makes the factory
                        // throw.
                        throw new NotImplementedException();
                    }
                }

                return new EncFSCombinedProvider(new DirectoryInfo(rootPath));
            };

            var folderBrowserViewModel = new FolderBrowserViewModel();
            folderBrowserViewModel.SetRootToDrives();

            var mainWindow = new MainWindow { ViewModel = folderBrowserViewModel };
            // Merging the data template dictionary into the window's resources lets WPF pick the
            // folder browser template for the view model shown as content.
            mainWindow.AddResources("pack://application:,,,/Browsers/FolderBrowserDataTemplate.xaml");
            mainWindow.Show();

            base.OnStartup(e);
        }
    }
}
