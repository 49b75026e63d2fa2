/*
 * Backs the dialog where the user picks a local folder, an SFTP server or an FTP server as a
 * source, and turns what they entered into a SharpFileSystemFolder. Each input property raises
 * PropertyChanged, and the inputs that validation looks at also rerun RecalculateOk. That method
 * sets the inherited CanExecuteOk flag, which the dialog window uses to enable its OK button. The
 * three source flags act as a radio group, so turning one on clears the other two. Once the dialog
 * is accepted, GetOutput builds the file system for the chosen kind and returns the folder
 * together with anything the caller must dispose.
 */
using EncFSBrowser.Core.Extensions;
using EncFSBrowser.CoreUI.Extensions;
using EncFSBrowser.DataObjects;
using Renci.SshNet;
using SharpFileSystem;
using SharpFileSystem.FileSystems;
using SharpFileSystem.SshNet;
using System;
using System.Globalization;
using System.Net;
using System.Net.FtpClient;
using System.Windows;
using System.Windows.Controls;

namespace EncFSBrowser.CoreUI.Dialogs
{
    /// <summary>
    /// Most members check IsDisposed first and throw ObjectDisposedException once the model is
    /// disposed; SftpRemotePath, FtpRemotePath and ResourceUri have no such check.
    /// </summary>
    public class AddSourceDialogModel : DialogViewModel
    {
        /// <summary>
        /// When true, the folder receives ExternalEncFSLocalPath as an extra argument, and OK also
        /// requires that path to be non-empty.
        /// </summary>
        private bool _externalEncFS;
        private const string ExternalEncFSPropertyName = "ExternalEncFS";

        private string _externalEncFSLocalPath;
        private const string ExternalEncFSLocalPathPropertyName = "ExternalEncFSLocalPath";

        private bool _isLocal;
        private const string IsLocalPropertyName = "IsLocal";

        private bool _isSftp;
        private const string IsSftpPropertyName = "IsSftp";

        private bool _isFtp;
        private const string IsFtpPropertyName = "IsFtp";

        private string _localPath;
        private const string LocalPathPropertyName = "LocalPath";

        private string _sftpHost;
        private const string SftpHostPropertyName = "SftpHost";

        /// <summary>
        /// Ports are kept as text so the bound field can hold whatever the user types; OK is
        /// allowed only when that text parses as an integer.
        /// </summary>
        private string _sftpPort;
        private const string SftpPortPropertyName = "SftpPort";

        private string _sftpUser;
        private const string SftpUserPropertyName = "SftpUser";

        /// <summary>
        /// The model holds the PasswordBox controls themselves rather than password strings, and
        /// reads their Password only when validating or building the output.
        /// </summary>
        private PasswordBox _sftpPassword;
        private const string SftpPasswordPropertyName = "SftpPassword";

        private string _sftpRemotePath;
        private const string SftpRemotePathPropertyName = "SftpRemotePath";

        private string _ftpHost;
        private const string FtpHostPropertyName = "FtpHost";

        private string _ftpPort;
        private const string FtpPortPropertyName = "FtpPort";

        private string _ftpUser;
        private const string FtpUserPropertyName = "FtpUser";

        private PasswordBox _ftpPassword;
        private const string FtpPasswordPropertyName = "FtpPassword";

        private string _ftpRemotePath;
        private const string FtpRemotePathPropertyName = "FtpRemotePath";

        /// <summary>
        /// The caller uses this after the dialog is accepted; it fails when the model is disposed
        /// or when the current input has not passed validation (see GetOutputInternal).
        /// </summary>
        internal Output GetOutput()
        {
            if (IsDisposed)
                throw new ObjectDisposedException("AddSourceDialogModel");
            return GetOutputInternal();
        }

        public bool ExternalEncFS
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _externalEncFS;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_externalEncFS != value)
                {
                    _externalEncFS = value;
                    // Along with its own name, this setter also raises change notices for IsSftp
                    // and IsFtp. It then revalidates, because the flag adds the external path
                    // requirement.
                    OnPropertyChanged(ExternalEncFSPropertyName);
                    OnPropertyChanged(IsSftpPropertyName);
                    OnPropertyChanged(IsFtpPropertyName);
                    RecalculateOk();
                }
            }
        }

        public string ExternalEncFSLocalPath
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _externalEncFSLocalPath;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_externalEncFSLocalPath != value)
                {
                    _externalEncFSLocalPath = value;
                    OnPropertyChanged(ExternalEncFSLocalPathPropertyName);
                    RecalculateOk();
                }
            }
        }

        public bool IsLocal
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _isLocal;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_isLocal != value)
                {
                    _isLocal = value;
                    // Only turning a flag on clears the other two. The clearing writes to the
                    // fields directly, so their setters, with their own notices and revalidation,
                    // do not run. Turning the flag off leaves no source selected, which
                    // RecalculateOk treats as not OK.
                    if (_isLocal)
                    {
                        _isSftp = false;
                        _isFtp = false;
                    }
                    // All three names are raised because the other two flags may have been changed
                    // silently just above.
                    OnPropertyChanged(IsLocalPropertyName);
                    OnPropertyChanged(IsSftpPropertyName);
                    OnPropertyChanged(IsFtpPropertyName);
                    RecalculateOk();
                }
            }
        }

        public bool IsSftp
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _isSftp;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_isSftp != value)
                {
                    _isSftp = value;
                    // Same radio-group rule as IsLocal: turning this on clears the local and FTP
                    // flags through their fields.
                    if (_isSftp)
                    {
                        _isLocal = false;
                        _isFtp = false;
                    }
                    OnPropertyChanged(IsLocalPropertyName);
                    OnPropertyChanged(IsSftpPropertyName);
                    OnPropertyChanged(IsFtpPropertyName);
                    RecalculateOk();
                }
            }
        }

        public bool IsFtp
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _isFtp;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_isFtp != value)
                {
                    _isFtp = value;
                    // Same radio-group rule: turning FTP on clears the local and SFTP flags
                    // without running their setters.
                    if (_isFtp)
                    {
                        _isLocal = false;
                        _isSftp = false;
                    }
                    OnPropertyChanged(IsLocalPropertyName);
                    OnPropertyChanged(IsSftpPropertyName);
                    OnPropertyChanged(IsFtpPropertyName);
                    RecalculateOk();
                }
            }
        }

        public string LocalPath
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _localPath;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_localPath != value)
                {
                    _localPath = value;
                    OnPropertyChanged(LocalPathPropertyName);
                    RecalculateOk();
                }
            }
        }

        public string SftpHost
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _sftpHost;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_sftpHost != value)
                {
                    _sftpHost = value;
                    OnPropertyChanged(SftpHostPropertyName);
                    RecalculateOk();
                }
            }
        }

        public string SftpPort
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _sftpPort;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_sftpPort != value)
                {
                    _sftpPort = value;
                    OnPropertyChanged(SftpPortPropertyName);
                    RecalculateOk();
                }
            }
        }

        public string SftpUser
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _sftpUser;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_sftpUser != value)
                {
                    _sftpUser = value;
                    OnPropertyChanged(SftpUserPropertyName);
                    RecalculateOk();
                }
            }
        }

        public PasswordBox SftpPassword
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _sftpPassword;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                // Moves the PasswordChanged subscription from the old box to the new one, so
                // typing in whichever box is current triggers revalidation. Swapping the box does
                // not revalidate by itself.
                if (_sftpPassword != value)
                {
                    if (_sftpPassword != null)
                        _sftpPassword.PasswordChanged -= SftpPasswordChanged;
                    _sftpPassword = value;
                    if (_sftpPassword != null)
                        _sftpPassword.PasswordChanged += SftpPasswordChanged;
                    OnPropertyChanged(SftpPasswordPropertyName);
                }
            }
        }

        /// <summary>
        /// Unlike the other inputs, the remote path has no dispose check and does not affect OK. It
        /// starts as null and is read only when the output is built.
        /// </summary>
        public string SftpRemotePath
        {
            get { return _sftpRemotePath; }
            set
            {
                if (_sftpRemotePath != value)
                {
                    _sftpRemotePath = value;
                    OnPropertyChanged(SftpRemotePathPropertyName);
                }
            }
        }

        public string FtpHost
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _ftpHost;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_ftpHost != value)
                {
                    _ftpHost = value;
                    OnPropertyChanged(FtpHostPropertyName);
                    RecalculateOk();
                }
            }
        }

        public string FtpPort
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _ftpPort;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_ftpPort != value)
                {
                    _ftpPort = value;
                    OnPropertyChanged(FtpPortPropertyName);
                    RecalculateOk();
                }
            }
        }

        public string FtpUser
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _ftpUser;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                if (_ftpUser != value)
                {
                    _ftpUser = value;
                    OnPropertyChanged(FtpUserPropertyName);
                    RecalculateOk();
                }
            }
        }

        public PasswordBox FtpPassword
        {
            get
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                return _ftpPassword;
            }
            set
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("AddSourceDialogModel");
                // Same subscription hand-over as SftpPassword, here for the FTP box.
                if (_ftpPassword != value)
                {
                    if (_ftpPassword != null)
                        _ftpPassword.PasswordChanged -= FtpPasswordChanged;
                    _ftpPassword = value;
                    if (_ftpPassword != null)
                        _ftpPassword.PasswordChanged += FtpPasswordChanged;
                    OnPropertyChanged(FtpPasswordPropertyName);
                }
            }
        }

        public string FtpRemotePath
        {
            get { return _ftpRemotePath; }
            set
            {
                if (_ftpRemotePath != value)
                {
                    _ftpRemotePath = value;
                    OnPropertyChanged(FtpRemotePathPropertyName);
                }
            }
        }

        public override string ResourceUri
        {
            get { return "pack://application:,,,/CoreUI/Dialogs/AddSourceDataTemplate.xaml"; }
        }

        /// <summary>
        /// The password boxes are created before any revalidation can reach them. Ports default to
        /// 22 and 21, the usual SFTP and FTP ports. The local option starts selected, so OK stays
        /// off until LocalPath is filled in.
        /// </summary>
        public AddSourceDialogModel()
        {
            SftpPassword = new PasswordBox();
            FtpPassword = new PasswordBox();
            Title = "Add new source";
            IsLocal = true;
            SftpPort = "22";
            FtpPort = "21";
        }

        private void SftpPasswordChanged(object sender, RoutedEventArgs e)
        {
            RecalculateOk();
        }

        private void FtpPasswordChanged(object sender, RoutedEventArgs e)
        {
            RecalculateOk();
        }

        /// <summary>
        /// Sets CanExecuteOk from the fields of the selected source kind only; fields of the other
        /// kinds are ignored. Example: with IsSftp, host "srv", user "u", password "p" and port
        /// "22" the result is true. Changing the port to "22a" makes TryParse fail, and the result
        /// becomes false. With no kind selected the result is false.
        /// </summary>
        private void RecalculateOk()
        {
            if (IsLocal)
            {
                CanExecuteOk = !LocalPath.IsNullOrEmpty();
            }
            else if (IsSftp)
            {
                int port;
                CanExecuteOk = !SftpHost.IsNullOrEmpty() && !SftpUser.IsNullOrEmpty() && !SftpPassword.Password.IsNullOrEmpty() && int.TryParse(SftpPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
            }
            else if (IsFtp)
            {
                int port;
                CanExecuteOk = !FtpHost.IsNullOrEmpty() && !FtpUser.IsNullOrEmpty() && !FtpPassword.Password.IsNullOrEmpty() && int.TryParse(FtpPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
            }
            else
            {
                CanExecuteOk = false;
            }
            // The external path check runs last and can only turn a passing result into false,
            // never the reverse.
            if (CanExecuteOk && ExternalEncFS)
                CanExecuteOk = !ExternalEncFSLocalPath.IsNullOrEmpty();
        }

        /// <summary>
        /// Builds the file system for the selected kind. The CanExecuteOk guard means it only runs
        /// on input that passed RecalculateOk, so the int.Parse calls below see port text that
        /// already parsed as an integer.
        /// </summary>
        private Output GetOutputInternal()
        {
            if (IsDisposed)
                throw new ObjectDisposedException("AddSourceDialogModel");
            if (!CanExecuteOk)
                throw new InvalidOperationException();
            if (IsLocal)
            {
                // A local source is a physical file system rooted at LocalPath and opened at its
                // root. Its display name is the path plus " (#FS)", for example "D:\vault (#FS)".
                // The external path is passed only when ExternalEncFS is set; otherwise null is
                // passed.
                SharpFileSystemFolder folder = new SharpFileSystemFolder(new PhysicalFileSystem(LocalPath), FileSystemPath.Root, LocalPath + " (#FS)", ExternalEncFS ? ExternalEncFSLocalPath : null);
                // A local source has nothing to dispose, so Disposable is null and the caller must
                // allow for that.
                return new Output
                {
                    Folder = folder,
                    Disposable = null
                };
            }
            if (IsSftp)
            {
                int    port = int.Parse(SftpPort);
                // The client is only configured here, with password authentication for SftpUser;
                // this line does not open a connection.
                SftpClient client = new SftpClient(new ConnectionInfo(SftpHost, port, SftpUser, new AuthenticationMethod[] { new PasswordAuthenticationMethod(SftpUser, SftpPassword.Password) }));
                // The server's host key is trusted only once the user has compared its fingerprint.
                string host = SftpHost;
                // The host was copied into a local variable, so the handler never reads SftpHost.
                // That getter would throw if the key arrives after the model is disposed. Only a
                // Yes answer sets CanTrust to true.
                client.HostKeyReceived += (sender, e) => e.CanTrust = MessageBox.Show("The SFTP server " + host + " presents this " + e.HostKeyName + " host key:\nSHA256:" + e.FingerPrintSHA256 + "\n\nTrust it and connect?", "Host key", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                // This file system is returned as Disposable, so the caller owns it and must
                // dispose it.
                SftpFileSystem sharpFileSystem = new SftpFileSystem(client, SftpRemotePath, true);
                return new Output { Folder = new SharpFileSystemFolder(sharpFileSystem, FileSystemPath.Root, "sftp://" + SftpUser + "@" + SftpHost + ":" + SftpPort + SftpRemotePath + " (#FS)", ExternalEncFS ? ExternalEncFSLocalPath : null), Disposable = sharpFileSystem };
            }
            if (IsFtp)
            {
                int    port = int.Parse(FtpPort);
                FtpClient client = new FtpClient { Port = port, Host = FtpHost, Credentials = new NetworkCredential(FtpUser, FtpPassword.Password) };
                // Unlike SFTP, the FTP client connects here, so a bad host or bad credentials
                // surface as an exception from GetOutput. The catch disposes the client and then
                // rethrows with the original stack trace.
                try
                {
                    client.Connect();
                }
                catch
                {
                    client.Dispose();
                    throw;
                }
                FtpFileSystem sharpFileSystem = new FtpFileSystem(client, FtpRemotePath, true);
                return new Output { Folder = new SharpFileSystemFolder(sharpFileSystem, FileSystemPath.Root, "ftp://" + FtpUser + "@" + FtpHost + ":" + FtpPort + FtpRemotePath + " (#FS)", ExternalEncFS ? ExternalEncFSLocalPath : null), Disposable = sharpFileSystem };
            }
            // Reached only when none of the three source kinds is selected.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The base Dispose calls this before it sets IsDisposed, which is why the guarded password
        /// properties can still be read and set here. Clear empties each box. Setting the property
        /// to null runs its setter, which unsubscribes again and raises a change notice.
        /// </summary>
        public override void DisposeAdditional()
        {
            if (SftpPassword != null)
            {
                SftpPassword.PasswordChanged -= SftpPasswordChanged;
                SftpPassword.Clear();
                SftpPassword = null;
            }
            if (FtpPassword != null)
            {
                FtpPassword.PasswordChanged -= FtpPasswordChanged;
                FtpPassword.Clear();
                FtpPassword = null;
            }
            // Turns OK off so a window still bound to this model cannot accept.
            CanExecuteOk = false;
        }

        /// <summary>
        /// Result of GetOutput: the folder to browse and, for SFTP and FTP, the file system the
        /// caller must dispose once it is done with the folder.
        /// </summary>
        internal class Output
        {
            public SharpFileSystemFolder Folder
            {
                get;
                set;
            }

            public IDisposable Disposable
            {
                get;
                set;
            }
        }
    }
}
