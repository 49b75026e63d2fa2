/*
 * Drives a folder tree and a file list over plain and encrypted folders for a WPF window. Root
 * entries come from the local drives or from a source picked in a dialog. When a locked folder is
 * expanded or selected, the user is asked for a password before its subfolders or files are
 * listed. The refresh, import, export and lock commands read SelectedFolder and SelectedFile, so
 * each step that changes the selection or a lock state re-runs their can-execute checks. Objects
 * handed over by added sources are held until Dispose.
 */
using EncFSBrowser.Core.Commands;
using EncFSBrowser.Core.Notifiers;
using EncFSBrowser.CoreUI.Dialogs;
using EncFSBrowser.CoreUI.Wrappers;
using EncFSBrowser.DataObjects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using EncFSBrowser.Core.Extensions;
using System.Windows;
using EncFS;
using File = EncFSBrowser.DataObjects.File;

namespace EncFSBrowser.Browsers
{
    class FolderBrowserViewModel : PropertyChangedNotifier, IDisposable
    {
        #region Fields and properties

        /// <summary>
        /// Disposables returned by the add-source dialog, kept here until Dispose releases them
        /// together.
        /// </summary>
        private readonly List<IDisposable> _disposables;

        private ObservableCollection<FolderWrapper> _rootFolders;
        public const string RootFoldersPropertyName = "RootFolders";

        private ObservableCollection<ItemWrapper<File>> _files;
        public const string FilesPropertyName = "Files";

        private FolderWrapper _selectedFolder;
        public const string SelectedFolderPropertyName = "SelectedFolder";

        private ItemWrapper<File> _selectedFile;
        public const string SelectedFilePropertyName = "SelectedFile";

        private DelegateCommand _addSourceCommand;
        private const string AddSourceCommandPropertyName = "AddSourceCommand";

        private DelegateCommand _refreshFoldersCommand;
        public const string RefreshFoldersCommandPropertyName = "RefreshFoldersCommand";

        private DelegateCommand _refreshFilesCommand;
        public const string RefreshFilesCommandPropertyName = "RefreshFilesCommand";

        private DelegateCommand _importFileCommand;
        public const string ImportFileCommandPropertyName = "ImportFileCommand";

        private DelegateCommand _exportFileCommand;
        public const string ExportFileCommandPropertyName = "ExportFileCommand";

        private DelegateCommand _lockVolumeCommand;
        public const string LockVolumeCommandPropertyName = "LockVolumeCommand";

        public ObservableCollection<FolderWrapper> RootFolders
        {
            get { return _rootFolders; }
            set
            {
                if (_rootFolders != value)
                {
                    _rootFolders = value;
                    OnPropertyChanged(RootFoldersPropertyName);
                }
            }
        }

        public ObservableCollection<ItemWrapper<File>> Files
        {
            get { return _files; }
            set
            {
                if (_files != value)
                {
                    _files = value;
                    OnPropertyChanged(FilesPropertyName);
                }
            }
        }

        public FolderWrapper SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                if (_selectedFolder != value)
                {
                    _selectedFolder = value;
                    // Files are reloaded before the commands are re-checked because LoadFiles may
                    // unlock the folder through a password prompt, which changes the IsLocked
                    // value those checks read. Passing true drops the file selection, since the
                    // old file came from another folder.
                    LoadFiles(_selectedFolder, true);
                    RefreshFoldersCommand.InvalidateCanExecute();
                    RefreshFilesCommand.InvalidateCanExecute();
                    ImportFileCommand.InvalidateCanExecute();
                    LockVolumeCommand.InvalidateCanExecute();
                    OnPropertyChanged(SelectedFolderPropertyName);
                }
            }
        }

        public ItemWrapper<File> SelectedFile
        {
            get { return _selectedFile; }
            set
            {
                if (_selectedFile != value)
                {
                    _selectedFile = value;
                    // Only export depends on the selected file, so only its check is re-run.
                    ExportFileCommand.InvalidateCanExecute();
                    OnPropertyChanged(SelectedFilePropertyName);
                }
            }
        }

        public DelegateCommand AddSourceCommand
        {
            get { return _addSourceCommand; }
            set
            {
                if (_addSourceCommand != value)
                {
                    _addSourceCommand = value;
                    OnPropertyChanged(AddSourceCommandPropertyName);
                }
            }
        }

        public DelegateCommand RefreshFoldersCommand
        {
            get { return _refreshFoldersCommand; }
            set
            {
                if (_refreshFoldersCommand != value)
                {
                    _refreshFoldersCommand = value;
                    OnPropertyChanged(RefreshFoldersCommandPropertyName);
                }
            }
        }

        public DelegateCommand RefreshFilesCommand
        {
            get { return _refreshFilesCommand; }
            set
            {
                if (_refreshFilesCommand != value)
                {
                    _refreshFilesCommand = value;
                    OnPropertyChanged(RefreshFilesCommandPropertyName);
                }
            }
        }

        public DelegateCommand ImportFileCommand
        {
            get { return _importFileCommand; }
            set
            {
                if (_importFileCommand != value)
                {
                    _importFileCommand = value;
                    OnPropertyChanged(ImportFileCommandPropertyName);
                }
            }
        }

        public DelegateCommand ExportFileCommand
        {
            get { return _exportFileCommand; }
            set
            {
                if (_exportFileCommand != value)
                {
                    _exportFileCommand = value;
                    OnPropertyChanged(ExportFileCommandPropertyName);
                }
            }
        }

        public DelegateCommand LockVolumeCommand
        {
            get { return _lockVolumeCommand; }
            set
            {
                if (_lockVolumeCommand != value)
                {
                    _lockVolumeCommand = value;
                    OnPropertyChanged(LockVolumeCommandPropertyName);
                }
            }
        }

        #endregion

        #region Constructor

        public FolderBrowserViewModel()
        {
            _disposables = new List<IDisposable>();

            RootFolders = new ObservableCollection<FolderWrapper>();

            // Commands built with one delegate have no can-execute check; the others re-read the
            // current selection each time they are asked.
            AddSourceCommand = new DelegateCommand(
                (p) => AddSource());

            RefreshFoldersCommand = new DelegateCommand(
                (p) => RefreshFolders());

            RefreshFilesCommand = new DelegateCommand(
                (p) => SelectedFolder != null && !SelectedFolder.Content.IsLocked,
                (p) => { LoadFiles(SelectedFolder, false); });

            ImportFileCommand = new DelegateCommand(
                (p) => SelectedFolder != null && !SelectedFolder.Content.IsLocked,
                (p) => ImportFiles(SelectedFolder));

            ExportFileCommand = new DelegateCommand(
                (p) => SelectedFile != null,
                (p) => ExportFiles(SelectedFile.Content));

            LockVolumeCommand = new DelegateCommand(
                (p) => SelectedFolder != null && CanLock(SelectedFolder.Content),
                (p) => LockVolume(SelectedFolder));
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Builds two root entries per drive. One is a FileSystemFolder over the DriveInfo. The
        /// other is a SharpFileSystemFolder over a PhysicalFileSystem rooted at the drive name,
        /// given the root directory text with " (#FS)" appended. Assigning RootFolders replaces the
        /// whole collection, so roots added earlier through AddSource drop out of the tree.
        /// </summary>
        public void SetRootToDrives()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            RootFolders = drives.Select(d => CreateRootFolderWrapper(new FileSystemFolder(d))).ToObservableCollection();

            foreach (var drive in drives)
            {
                var systemFolder = new SharpFileSystemFolder(
                    new SharpFileSystem.FileSystems.PhysicalFileSystem(drive.Name),
                    SharpFileSystem.FileSystemPath.Root, drive.RootDirectory + " (#FS)", null);
                RootFolders.Add(CreateRootFolderWrapper(systemFolder));
            }
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Root wrappers have no parent and report expansion to FolderExpandedChanged; child
        /// wrappers receive the same callback in FolderWrapper.LoadChildren.
        /// </summary>
        private FolderWrapper CreateRootFolderWrapper(Folder folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            return new FolderWrapper(folder, null, FolderExpandedChanged);
        }

        private ItemWrapper<File> CreateFileWrapper(File file)
        {
            if (file == null)
                throw new ArgumentNullException("file");

            return ItemWrapper.Create(file);
        }

        /// <summary>
        /// Runs on each expand or collapse of any node in the tree. Children load only on the first
        /// expansion, and a locked folder first asks for a password. If the user cancels or
        /// anything throws, the node is collapsed again so it does not stay open showing only its
        /// placeholder child. Setting IsExpanded to false may call back here, but the IsExpanded
        /// test then ends the call at once.
        /// </summary>
        private void FolderExpandedChanged(FolderWrapper folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            if (folder.IsExpanded && !folder.IsLoaded)
            {
                // Load children first if necessary
                try
                {
                    if (!folder.Content.IsLocked 
                        || TryUnlockFolder(folder.Content))
                        folder.LoadChildren();
                    else
                        folder.IsExpanded = false;
                }
                catch (Exception)
                {
                    folder.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Replaces Files with a new collection instead of editing it. With clearSelection false,
        /// the old selection is matched by name in the new list: if a.txt was selected and the
        /// reloaded folder still holds a.txt, its new wrapper becomes selected; if not, the
        /// selection becomes null. A null folder, a cancelled password prompt and a failed listing
        /// all yield an empty list.
        /// </summary>
        private void LoadFiles(FolderWrapper folder, bool clearSelection)
        {
            // Captured before Files is replaced, since the name match below still needs it
            // afterwards.
            ItemWrapper<File> lastSelected = SelectedFile;
            if (folder != null)
            {
                try
                {
                    if (!folder.Content.IsLocked
                        || TryUnlockFolder(folder.Content))
                        Files = folder.Content.ListFiles().Select(CreateFileWrapper).ToObservableCollection();
                    else
                        Files = new ObservableCollection<ItemWrapper<File>>();
                }
                catch (Exception)
                {
                    Files = new ObservableCollection<ItemWrapper<File>>();
                }
            }
            else
                Files = new ObservableCollection<ItemWrapper<File>>();

            if (clearSelection || lastSelected == null)
                SelectedFile = null;
            else
                SelectedFile = Files.FirstOrDefault(f => f.Content.Name == lastSelected.Content.Name);
        }

        /// <summary>
        /// Keeps asking until the password works or the dialog is dismissed; each wrong password
        /// shows an error and asks again. Only an invalid password is caught here, so other unlock
        /// failures reach the caller, whose catch blocks treat them like a cancel. Returns true
        /// only after a successful Unlock.
        /// </summary>
        private bool TryUnlockFolder(Folder folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            using (var dialog = new PasswordInputDialogModel())
            {
                while (dialog.ShowDialog())
                {
                    try
                    {
                        folder.Unlock(dialog.Password);
                        // Unlocking changes IsLocked, which the refresh, import and lock checks
                        // read.
                        RefreshFilesCommand.InvalidateCanExecute();
                        ImportFileCommand.InvalidateCanExecute();
                        LockVolumeCommand.InvalidateCanExecute();
                        return true;
                    }
                    catch (EncFSInvalidPasswordException)
                    {
                        MessageBox.Show("Wrong password", "Unlocking error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Any disposable that comes with the chosen source is stored for Dispose, and the new root
        /// is appended after the existing ones.
        /// </summary>
        private void AddSource()
        {
            using (var dialog = new AddSourceDialogModel())
            {
                if (dialog.ShowDialog())
                {
                    var output = dialog.GetOutput();
                    if (output.Disposable != null)
                        _disposables.Add(output.Disposable);

                    RootFolders.Add(CreateRootFolderWrapper(output.Folder));
                }
            }
        }

        /// <summary>
        /// Only roots whose children were already loaded are rebuilt. LoadChildren creates new
        /// wrappers, so deeper nodes below each root start unloaded again.
        /// </summary>
        private void RefreshFolders()
        {
            foreach (var folder in RootFolders)
            {
                if (folder.IsLoaded)
                    folder.LoadChildren();
            }
        }

        /// <summary>
        /// Copies each chosen file into the folder under its own file name and appends a wrapper to
        /// Files, so the list grows without a full reload. The first failing file stops the loop:
        /// files copied before it stay, later ones are not tried, and one message shows the error.
        /// </summary>
        private void ImportFiles(FolderWrapper folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Multiselect = true;
            if (dialog.ShowDialog() ?? false)
            {
                try
                {
                    foreach (var sourceFile in dialog.FileNames)
                    {
                        var newFile = folder.Content.CopyFrom(sourceFile, Path.GetFileName(sourceFile));
                        Files.Add(CreateFileWrapper(newFile));
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(string.Format("Error importing file: {0}", exception.Message), "File error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Lets the export command pass a single file on to the sequence version.
        /// </summary>
        private void ExportFiles(params File[] files)
        {
            ExportFiles(files.AsEnumerable());
        }

        /// <summary>
        /// Asks for a target folder and copies each file there under its own name. A null or empty
        /// sequence throws before any dialog appears. Cancelling the dialog copies nothing, and a
        /// copy error is shown in a message box instead of propagating.
        /// </summary>
        private void ExportFiles(IEnumerable<File> files)
        {
            if (files == null)
                throw new ArgumentNullException("files");
            if (!files.Any())
                throw new ArgumentException("files is empty");

            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select target folder";
            dialog.ShowNewFolderButton = true;

            if (dialog.ShowDialog() ==  System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    files.ForEach(f => f.CopyTo(Path.Combine(dialog.SelectedPath, f.Name)));
                }
                catch(Exception exception)
                {
                    MessageBox.Show(string.Format("Error exporting file: {0}", exception.Message), "File error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// True for an unlocked encryption root, or for any folder marked encrypted whatever its
        /// lock state; LockVolume then climbs to the root that actually gets locked.
        /// </summary>
        private bool CanLock(Folder folder)
        {
            return (folder.IsEncryptionRoot && !folder.IsLocked)
                || (folder.IsEncrypted);
        }

        /// <summary>
        /// Walks up Parent links from the given node to the nearest encryption root, which may be
        /// the node itself. It locks that root and resets its wrapper, so the subtree collapses and
        /// reloads on the next expansion, behind a new password prompt. If no node on the way up is
        /// an encryption root, nothing is locked, but the file list is still cleared.
        /// </summary>
        private void LockVolume(FolderWrapper folderWrapper)
        {
            if (!CanLock(folderWrapper.Content))
                throw new ArgumentException();

            FolderWrapper root = folderWrapper;
            while (root != null && !root.Content.IsEncryptionRoot)
                root = root.Parent;

            if (root != null)
            {
                root.Content.Lock();
                root.Invalidate();

                // The lock state and selection that the command checks read have just changed, so
                // each command is re-evaluated.
                RefreshFoldersCommand.InvalidateCanExecute();
                RefreshFilesCommand.InvalidateCanExecute();
                ImportFileCommand.InvalidateCanExecute();
                ExportFileCommand.InvalidateCanExecute();
                LockVolumeCommand.InvalidateCanExecute();
            }

            // Cleared in every case, since the listed files may belong to the volume just locked.
            Files = new ObservableCollection<ItemWrapper<File>>();
        }

        #endregion

        /// <summary>
        /// Releases each disposable gathered by AddSource; the list itself is not cleared.
        /// </summary>
        public void Dispose()
        {
            _disposables.ForEach(d => d.Dispose());
        }
    }
}
