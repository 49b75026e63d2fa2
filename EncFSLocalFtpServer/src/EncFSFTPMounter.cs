using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using EncFSFileProvider;
using EncFSFileProvider.GoogleDrive;
using EncFS;
using EncFS.UnixFileSystem;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem;
using Microsoft.Extensions.DependencyInjection;
using FubarDev.FtpServer.AccountManagement.Anonymous;

namespace EncFSLocalFtpServer
{
    public class EncFSFTPMounter : IEncFSFTPMounter,IDisposable
    {
        public class FileSystemClassFactoryCreatedEventArgs:EventArgs
        {
            public IFileSystemClassFactory FileSystemProvider { get; set; }
        }

        public event EventHandler<FileSystemClassFactoryCreatedEventArgs> OnFileSystemClassFactoryCreated;

        public class EncFSVolumeCreatedEventArgs:EventArgs
        {
            public EncFSVolume Volume { get; set; }
        }
        public event EventHandler<EncFSVolumeCreatedEventArgs> OnEncFSVolumeCreated;

        public class EncFSConfigLoadedEventArgs : EventArgs
        {
            public EncFSConfig Config { get; set; }
        }

        public event EventHandler<EncFSConfigLoadedEventArgs> OnEncFSConfigLoaded;

        /// <summary>
        /// Static, so Umount and Dispose are serialized across all instances, not just within one;
        /// Mount takes no lock.
        /// </summary>
        private static object lockObj=new object();
        /// <summary>
        /// Disposed in reverse push order, so the volume, pushed after its providers, is released
        /// before them.
        /// </summary>
        protected readonly Stack<IDisposable> FileSystems = new Stack<IDisposable>();
        private ServiceProvider ftpServices;
        private IFtpServerHost ftpServer;
        protected int Port { get; private set; }
        private Uri uri;
        private Uri configuri;
        private Func<String> passwordRequestFunc;
        bool allowCreateVolume=false;

        public EncFSFTPMounter(uint port,Uri uri, Func<string> passwordRequest, Uri externalConfigUriParam=null, bool allowCreateVolume=false)
        {
            this.Port = (int)port;
            this.uri = uri;
            this.allowCreateVolume = allowCreateVolume;

            if (externalConfigUriParam != null)
                configuri = externalConfigUriParam;
            else
            {
                UriBuilder builder = new UriBuilder(uri);
                // Checking the trailing slash avoids producing a double slash in the joined path.
                if(builder.Path.EndsWith("/"))
                    builder.Path = builder.Path + EncFSVolume.ConfigFileName.LastComponent;
                else
                    builder.Path = builder.Path + "/" + EncFSVolume.ConfigFileName.LastComponent;
                configuri = builder.Uri;
            }

            this.passwordRequestFunc = passwordRequest;
        }

        ~EncFSFTPMounter()
        {
            Dispose(false);
        }


        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Umount encfs and end
        /// </summary>
        public bool Umount()
        {
            lock (lockObj)
            {
                return UmountUnSafe();
            }
        }

        protected virtual void StopFtpServer()
        {
            if (ftpServer != null)
            {
                try
                {
                    // Blocks until the server has stopped; the finally clears both fields even if
                    // stopping or disposing throws, so a later call skips this block.
                    ftpServer.StopAsync(System.Threading.CancellationToken.None).Wait();
                    ftpServices.Dispose();
                }
                finally
                {
                    ftpServer = null;
                    ftpServices = null;
                }
            }
        }

        /// <summary>
        /// Runs without the lock, so callers must hold lockObj themselves; it always returns true.
        /// </summary>
        public bool UmountUnSafe()
        {
            StopFtpServer();

            //dispose filesystem Stack
            while (FileSystems.Any())
            {
                FileSystems.Pop().Dispose();
            }
            return true;
        }

        public virtual bool Mount()
        {
            string password = passwordRequestFunc();
            // An empty or whitespace password aborts before any provider is opened.
            if (string.IsNullOrWhiteSpace(password))
            {
                return false;
            }

            //generate robust parent directory uri
            UriBuilder builderparent = new UriBuilder(configuri);
            // Cuts the path at its last slash to get the config's folder, e.g. /d/vault/cfg
            // becomes /d/vault.
            builderparent.Path = builderparent.Path.Remove(builderparent.Path.LastIndexOf("/"));
            UriBuilder buildervolume = new UriBuilder(uri);
            // The slash is trimmed so the folder comparison below matches, e.g. /d/vault/ and the
            // parent /d/vault compare equal.
            buildervolume.Path = buildervolume.Path.TrimEnd('/');
            // The config is addressed by its unescaped file name at the root of the config
            // folder's provider.
            EncFSPath configPath = EncFSPath.Root.Append(Uri.UnescapeDataString(configuri.Segments.Last()));

            //the volume's files come from the volume uri, the settings from the folder of the config uri
            IEncFSFileProvider underlyingFSEncFSProvider = OpenProvider(buildervolume.Uri);
            // When config and volume share a folder, one provider serves both, so only one is
            // opened and pushed.
            IEncFSFileProvider configFSEncFSProvider = builderparent.Uri == buildervolume.Uri ? underlyingFSEncFSProvider : OpenProvider(builderparent.Uri);

            //select EncFSVolume
            EncFSVolumeBuilder.PasswordBuilder encFSVolumeBuilderObj;
            if (!configFSEncFSProvider.Exists(configPath))
            {
                if (allowCreateVolume)
                {
                    EncFSConfig config = EncFSConfigFactory.CreateDefault();
                    if (OnEncFSConfigLoaded != null)
                    {
                        OnEncFSConfigLoaded(this, new EncFSConfigLoadedEventArgs() { Config = config });
                    }
                    encFSVolumeBuilderObj = new EncFSVolumeBuilder()
                            .WithFileProvider(()=>underlyingFSEncFSProvider)
                            .WithConfig(config)
                            .WithPassword(password);
                    // The new config is written to the config folder before the volume is built
                    // from it.
                    encFSVolumeBuilderObj.WriteVolumeConfig(configFSEncFSProvider.OpenOutputStream(configPath, 0));
                }
                else
                {
                    // A missing config stops mounting unless creation was allowed; providers
                    // already opened stay on the stack until Umount.
                    throw new ApplicationException("EncFS config file does not exists. Use --create parameter for create it.");
                }
            }
            else
            {
                EncFSConfig config;
                using (Stream s = configFSEncFSProvider.OpenInputStream(configPath))
                {
                    config = EncFSConfigParser.ParseConfigStream(s);
                }
                if (OnEncFSConfigLoaded != null)
                {
                    OnEncFSConfigLoaded(this, new EncFSConfigLoadedEventArgs() { Config = config });
                }
                encFSVolumeBuilderObj = new EncFSVolumeBuilder()
                            .WithFileProvider(() => underlyingFSEncFSProvider)
                            .WithConfig(config)
                            .WithPassword(password);
            }
            // Pushed after the providers so it is disposed before the storage it reads from.
            EncFSVolume encFSVolume = encFSVolumeBuilderObj.BuildVolume();
            FileSystems.Push(encFSVolume);
            if (OnEncFSVolumeCreated != null)
            {
                OnEncFSVolumeCreated(this, new EncFSVolumeCreatedEventArgs() { Volume = encFSVolume });
            }

            // The volume is exposed from its root, "/".
            UnixFileSystemForEncFSFileSystemProviderFileSystemClassFactory fileSystemProvider = new UnixFileSystemForEncFSFileSystemProviderFileSystemClassFactory("/", encFSVolume);
            if (OnFileSystemClassFactoryCreated != null)
            {
                OnFileSystemClassFactoryCreated(this, new FileSystemClassFactoryCreatedEventArgs() { FileSystemProvider = fileSystemProvider });
            }
            StartFtpServer(fileSystemProvider);

            // Returns true even when the server failed to start, because StartFtpServer passes
            // that error to Extender.Process instead of rethrowing it.
            return true;
        }

        /// <summary>
        /// Selects the file system provider for a folder uri.
        /// </summary>
        private IEncFSFileProvider OpenProvider(Uri folderuri)
        {
            // The "gdrive" and "gdrive2" schemes both get the same Google Drive provider; any
            // other scheme throws NotImplementedException.
            IEncFSFileProvider underlyingFSEncFSProvider;

            //select file system provider
            if (folderuri.Scheme == "file")
            {
                underlyingFSEncFSProvider = new EncFSLocalFileProvider(new DirectoryInfo(folderuri.LocalPath));
                // Each provider is pushed for later disposal; the cast throws if a provider does
                // not implement IDisposable.
                FileSystems.Push((IDisposable)underlyingFSEncFSProvider);
            }
            else if (folderuri.Scheme == "gdrive")
            {
                underlyingFSEncFSProvider = new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(folderuri);
                FileSystems.Push((IDisposable)underlyingFSEncFSProvider);
            }
            else if (folderuri.Scheme == "gdrive2")
            {
                underlyingFSEncFSProvider = new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(folderuri);
                FileSystems.Push((IDisposable)underlyingFSEncFSProvider);
            }
            else
            {
                throw new NotImplementedException();
            }
            return underlyingFSEncFSProvider;
        }

        protected virtual void StartFtpServer(IFileSystemClassFactory fileSystemProvider)
        {
            //Build ftp server
            AnonymousMembershipProvider membershipProvider = new AnonymousMembershipProvider(new NoValidation());
            var services = new ServiceCollection();
            services.AddSingleton(fileSystemProvider);
            services.AddSingleton<IMembershipProvider>(membershipProvider);
            services.AddFtpServer(builder => { });
            services.Configure<FtpServerOptions>(options => { options.ServerAddress = "127.0.0.1"; options.Port = Port; });
            services.Configure<FtpConnectionOptions>(options => options.DefaultEncoding = Encoding.Default);

            // The container is kept so StopFtpServer can dispose it along with the server.
            ftpServices = services.BuildServiceProvider();
            ftpServer = ftpServices.GetRequiredService<IFtpServerHost>();

            try
            {
                // Waits for startup; on failure the fields stay set, so a later StopFtpServer
                // still stops and disposes them.
                ftpServer.StartAsync(System.Threading.CancellationToken.None).Wait();
            }
            catch(Exception ex)
            {
                Extender.Process(ex);
            }

        }

        protected virtual void Dispose(bool disposing)
        {
            // Unmounting happens only on explicit Dispose; the finalizer path (disposing false)
            // just logs.
            EncFs.Windows.Forms.UI.Common.FWExtensions.Logging("Dokan Dispose begins");

            if (disposing)
            {
                lock (lockObj)
                {
                    //dispose filesystem Stack
                    UmountUnSafe();
                }
            }

            EncFs.Windows.Forms.UI.Common.FWExtensions.Logging("Dokan Dispose ends");
        }
    }
}
