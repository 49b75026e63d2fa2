/*
 * Exposes a Drive account as an IFileSystem: each relative path becomes a URI under the account
 * URI and is resolved to a Drive File through a metadata cache or a Drive list query, then read,
 * created, overwritten or deleted by Id. Writes go to a temporary file and are uploaded only when
 * the returned stream is closed, after which the code polls Drive until the new entry can be
 * found. Cache access and Drive calls mostly run under one static lock shared by all instances.
 * The constructor must set the account URI before it caches the root and authorizes.
 */
namespace SharpFileSystem.GoogleDrive
{
    using EncFS.Adapters.Common;
    using Google.Apis.Auth.OAuth2;
    using Google.Apis.Drive.v3;
    using Google.Apis.Drive.v3.Data;
    using Google.Apis.Services;
    using Google.Apis.Upload;
    using Google.Apis.Util.Store;
    using SharpFileSystem;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using NLog;
    using File = global::Google.Apis.Drive.v3.Data.File;

    public partial class GDriveFileSystem : IFileSystem, IDisposable
    {
        /// <summary>
        /// Read-only access to the whole Drive plus the DriveFile scope, which lets the app write
        /// files it created or opened.
        /// </summary>
        public static string[] Scopes = { DriveService.Scope.DriveReadonly, DriveService.Scope.DriveFile };
        public const string ApplicationName = "Drive API .NET Quickstart";
        /// <summary>
        /// Same values as in FileSystemPathInfoGoogleDrive, whose IsDirectory compares against
        /// them, so folders created here are recognised as folders.
        /// </summary>
        public const string FolderMimeType = "application/vnd.google-apps.folder";
        public const string FileMimeType = "application/octet-stream";
        public const string DefaultKind = "drive#file";

        /// <summary>
        /// Static, so separate instances also serialize against each other; Monitor locks are
        /// reentrant, which lets locked methods call one another, as GetEntitiesReal does through
        /// GetInfoReal.
        /// </summary>
        private static object lockObj = new object();

        private readonly ILogger logger;

        public class CustomProperties
        {
            public const string GDFile = "GDFile";
            public const string Path = "Path";
        }
        private DriveService service;
        private Uri accountUri;
        private FileSystemPathInfoGoogleDrive Root { get; set; }

        /// <summary>
        /// Two-level metadata cache: the outer key is a parent's URI string (empty for the root),
        /// the inner key is the child's URI string with trailing slashes trimmed. A folder's own
        /// URI string is also the outer key of its listing, so removing an entry can drop that
        /// listing too.
        /// </summary>
        Dictionary<string, Dictionary<string, FileSystemPathInfoGoogleDrive>> cache =
            new Dictionary<string, Dictionary<string, FileSystemPathInfoGoogleDrive>>();

        public GDriveFileSystem( Uri accountUri)
        {
            logger = LogManager.GetLogger("SharpFileSystem.GoogleDrive.GDriveFileSystem");

            this.accountUri = accountUri;
            // The root entry needs accountUri but no service, so it is cached before
            // authorization.
            Root = CreateRootFileSystemPathInfo();
            // Example: an account URI with user info "u" and host "h" authorizes as "u@h".
            service = CreateDriveService(accountUri.UserInfo + "@" + accountUri.Host);
        }

        public void CreateDirectory(IFileSystemPath path)
        {
            var realPath = RealPath(path);

            CreateDirectoryReal(realPath);
        }

        private void CreateDirectoryReal(Uri path)
        {
            logger.Trace("CreateDirectoryReal " + path);

            try
            {
                lock (lockObj)
                {
                    // The parent is looked up only in the cache; an uncached parent, or one cached
                    // as a placeholder without an Id, is created first by recursion. The recursion
                    // ends at a cached existing folder, at the latest the root, which holds the Id
                    // "root"; called on the root itself, ParentPath throws.
                    var parentFolderInfo = FileSystemPathInfoCached(path.ParentPath());
                    if (parentFolderInfo == null || !parentFolderInfo.Exists)
                    {
                        CreateDirectoryReal(path.ParentPath());
                        parentFolderInfo = FileSystemPathInfoCached(path.ParentPath());
                    }

                    var newFolderTemplate = new File();
                    newFolderTemplate.Name = path.LastComponent();

                    newFolderTemplate.Kind = DefaultKind;
                    newFolderTemplate.MimeType = FolderMimeType;
                
                    // The new folder is linked to its parent by Id, which is why the parent must
                    // exist on Drive first.
                    newFolderTemplate.Parents = new List<string>(new string[] { parentFolderInfo.File.Id });

                    var newFolderFile = service.Files.Create(newFolderTemplate).Execute();

                    logger.Trace("CreateDirectory " + path + "  creatd");

                    logger.Trace("CreateDirectory " + path + "  reload");

                    var newFileSystemPathInfoGoogleDrive = newFolderFile.CreateFileSystemPathInfo(accountUri,  path);

                    // Caching Drive's reply, which carries the new Id, lets later children of this
                    // folder find their parent without another query.
                    FileSystemPathInfoAddToCache(path, newFileSystemPathInfoGoogleDrive);

                    logger.Trace("CreateDirectory " + path + "  reloaded");
                }
            }
            catch (Exception ex)
            {
                logger.Trace(ex, "CreateDirectory " + path);
                ex.Process();
                throw;
            }
        }
        public Stream CreateFile(IFileSystemPath path)
        {
            var realPath = RealPath(path);

            return CreateFileReal(realPath);
        }

        private Stream CreateFileReal(Uri path)
        {
            lock (lockObj)
            {
                // Content is buffered in this temporary file until the stream is closed.
                string tempFileName = Path.GetTempFileName();

                var parentFolderInfo = FileSystemPathInfoCached(path.ParentPath());
                if (parentFolderInfo == null || parentFolderInfo.Exists == false)
                {
                    CreateDirectoryReal(path.ParentPath());
                    parentFolderInfo = FileSystemPathInfoCached(path.ParentPath());
                }

                var newFileTemplate = new File();
                newFileTemplate.Name = path.LastComponent();

                newFileTemplate.Kind = DefaultKind;
                newFileTemplate.MimeType = FileMimeType;
                
                newFileTemplate.Parents = new List<string>();
                newFileTemplate.Parents.Add(parentFolderInfo.File.Id);


                // Built from the template, so it has no Id and reports as absent until it is
                // replaced.
                var info = newFileTemplate.CreateFileSystemPathInfo( accountUri, path);

                Action afterCloseEvent = () => 
                 {
                     // A file of that name already on Drive gets the new content, so the name
                     // stays unique.
                     var existingId = ExistsReal(path) ? FileSystemPathInfoCached(path).File.Id : null;
                     // Until the upload is confirmed, the cache holds the Id-less template info,
                     // so the path reads as not existing in the meantime.
                     FileSystemPathInfoAddToCache(path, info);
                     try
                     {
                         using (var stream = new FileStream(tempFileName, FileMode.Open))
                         {
                             // Update is sent with an empty File, so the metadata stays and only
                             // the content is replaced.
                             var upload = (existingId == null ? (ResumableUpload)service.Files.Create(newFileTemplate, stream, FileMimeType) : service.Files.Update(new File(), existingId, stream, FileMimeType))
                                 .Upload();
                             if (upload.Status != Google.Apis.Upload.UploadStatus.Completed)
                             {
                                 throw new ApplicationException("Error #89345763489");
                             }
                         }
                         //  Out syncronization channel
                         while (true)
                         {
                             // Polls once a second until a Drive query finds the name; the
                             // successful lookup also caches the entry with its real Id.
                             Thread.Sleep(1000);
                             // checking 
                             try
                             {
                                 GetInfoForceReal(path, false);
                                 break;
                             }
                             catch (FileNotFoundException)
                             {

                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         ex.Process();

                         // On any failure the entry, and any listing under it, is dropped from the
                         // cache, so the next lookup goes back to Drive.
                         FileSystemPathInfoAddToCache(path, null);
                         throw;
                     }
                     finally
                     {
                         // The temporary file is removed whether the upload succeeded or not.
                         System.IO.File.Delete(tempFileName);
                     }
                 };
                // The first delegate creates the temporary file; the second takes the same static
                // lock for the upload, since it runs later, outside this lock block.
                return new AfterCloseWriteStream(() => new FileStream(tempFileName, FileMode.Create), () => { lock (lockObj) afterCloseEvent(); });
            }
        }

        public void Delete(IFileSystemPath path)
        {
            var realPath = RealPath(path);
            DeleteReal(realPath);
        }

        private void DeleteReal(Uri path)
        {
            logger.Trace("Delete " + path);
            lock (lockObj)
            {
                try
                {
                    // Resolves the Id through the cache or a Drive lookup; the cache entry is
                    // dropped only after Drive accepts the delete, and with it any cached listing
                    // of a deleted folder.
                    var fileToDelete = GetInfoReal(path, null, null);
                    service.Files.Delete(fileToDelete.File.Id).Execute();
                    FileSystemPathInfoRemoveFromCache(path);
                }
                catch (Exception ex)
                {
                    ex.Process();
                    throw;
                }
            }
        }

        public bool Exists(IFileSystemPath path)
        {
            var realPath = RealPath(path);
            return ExistsReal(realPath);
        }

        private FileSystemPathInfoGoogleDrive FileSystemPathInfoCached(Uri fileSystemPath)
        {
            try
            {
                // Keys must match FileSystemPathInfoAddToCache exactly. Example: "…/enc/a" has key
                // "…/enc/a" and parent key "…/enc"; the root uses the root path as key and an
                // empty parent key.
                var key = fileSystemPath.IsRoot() ? FileSystemPath.Root.Path : fileSystemPath.ToString();
                var parentKey = fileSystemPath.IsRoot() ? string.Empty : fileSystemPath.ParentPath().ToString();

                key = key.TrimEnd('/');
                parentKey = parentKey.TrimEnd();

                if (cache.ContainsKey(parentKey))
                {
                    var dictionary = cache[parentKey];
                    if (dictionary.ContainsKey(key))
                    {
                        return dictionary[key];
                    }
                }
                // Null means only "not cached", not "absent on Drive".
                return null;
            }
            catch (Exception ex)
            {
                logger.Trace(ex, "FileSystemPathInfoCached " + fileSystemPath.ToString());
                ex.Process();
                throw;
            }
        }


        private void FileSystemPathInfoAddToCache(Uri fileSystemPath, FileSystemPathInfoGoogleDrive fileSystemPathInfo)
        {
            var key = fileSystemPath.IsRoot() ? FileSystemPath.Root.Path : fileSystemPath.ToString();
            var parentKey = fileSystemPath.IsRoot() ? string.Empty : fileSystemPath.ParentPath().ToString();

            key = key.TrimEnd('/');
            parentKey = parentKey.TrimEnd();

            if (!cache.ContainsKey(parentKey))
            {
                cache.Add(parentKey, new Dictionary<string, FileSystemPathInfoGoogleDrive>());
            }
            Dictionary<string, FileSystemPathInfoGoogleDrive> dictionary = cache[parentKey];
            // An existing entry is replaced rather than added twice, so the Add below cannot hit a
            // duplicate key.
            if (dictionary.ContainsKey(key))
            {
                dictionary.Remove(key);
            }
            if (fileSystemPathInfo != null)
            {
                dictionary.Add(key, fileSystemPathInfo);
            }
            else
            {
                // Null means removal: besides the entry, the listing cached under this path as a
                // folder is dropped.
                if (cache.ContainsKey(key))
                {
                    cache.Remove(key);
                }
            }
        }


        private void FileSystemPathInfoRemoveFromCache(Uri fileSystemPath)
        {
            FileSystemPathInfoAddToCache(fileSystemPath, null);
        }

        public ICollection<IFileSystemPath> GetEntities(IFileSystemPath path)
        {
            var realPath = RealPath(path);
            return GetEntitiesReal(realPath);
        }

        private ICollection<IFileSystemPath> GetEntitiesReal(Uri path)
        {
            lock (lockObj)
            {
                // Path strings here are the trimmed URIs from RealPath, which match the parent
                // keys that FileSystemPathInfoCached derives for the children.
                if (cache.ContainsKey(path.ToString()))
                {
                    if (!path.IsRoot() && cache.ContainsKey(path.ParentPath().ToString()))
                    {
                        var parentInfo = cache[path.ParentPath().ToString()][path.ToString()];
                        // A folder known only as a placeholder without an Id has no children on
                        // Drive, so an empty list is returned without a query.
                        if (!parentInfo.Exists)
                        {
                            return new List<IFileSystemPath>();
                        }
                    }
                    // The listing is rebuilt from Drive on each call, so entries deleted elsewhere
                    // disappear from it.
                    cache[path.ToString()].Clear();
                }
                else
                {
                    cache.Add(path.ToString(), new Dictionary<string, FileSystemPathInfoGoogleDrive>());
                }
                Dictionary<string, FileSystemPathInfoGoogleDrive> entities = cache[path.ToString()];

                // Resolved as a directory, so a path under a missing folder yields a placeholder
                // rather than an error.
                FileSystemPathInfoGoogleDrive pathInfo = GetInfoReal(path, null, true);

                FilesResource.ListRequest listRequest = service.Files.List();
                // Only direct children of this folder's Id that are not in the trash are listed.
                listRequest.Q = string.Format("'{0}' in parents and trashed=false", pathInfo.File.Id);
                // Every page is read, following nextPageToken.
                listRequest.PageSize = null;
                // The requested fields cover what the info wrapper and IsDirectory read: Id, kind,
                // MIME type, name, size and modified time.
                listRequest.Fields = "files(id,kind,mimeType,name,size,createdTime,modifiedTime),kind,nextPageToken";

                var items = new List<File>();
                do
                {
                    var page = listRequest.Execute();
                    // A page may carry no file list, which is treated as empty.
                    items.AddRange(page.Files ?? new List<File>());
                    listRequest.PageToken = page.NextPageToken;
                } while (listRequest.PageToken != null);

                List<IFileSystemPath> result = new List<IFileSystemPath>();
                if (items != null && items.Count > 0)
                {
                    foreach (var item in items)
                    {
                        try
                        {
                            // The child URI is the folder URI plus the Drive name; the returned
                            // path comes from the info, so folders get a trailing separator.
                            var itemPath = path.Append(item.Name);
                            var info = item.CreateFileSystemPathInfo(accountUri,  itemPath);

                            result.Add(info.FileSystemPath);
                            // Of two Drive entries with the same name in one folder, the last is kept.
                            entities[itemPath.ToString().TrimEnd('/')] = info;

                        }
                        catch (Exception ex)
                        {
                            ex.Process();
                            throw;
                        }
                    }
                }
                return result;
            }
        }

        private FileSystemPathInfoGoogleDrive CreateRootFileSystemPathInfo()
        {
            // The root is the only entry stored under the empty parent key, so Single finds it
            // once the constructor has cached it.
            string rootParentKey = "";
            if (cache.ContainsKey(rootParentKey))
            {
                return cache[rootParentKey].Values.Single();
            }
            else
            {
                // gather root GDFile
                File rootFileTemplate = new File();
                // Drive accepts "root" as an alias for the top folder's Id, so listing and
                // creating under the root work without a lookup.
                rootFileTemplate.Id = "root";
                rootFileTemplate.Name = FileSystemPath.Root.Path;
                rootFileTemplate.Size = null;

                rootFileTemplate.Kind = DefaultKind;
                rootFileTemplate.MimeType = FolderMimeType;

                // create FileInfo
                var uriBuilder = new UriBuilder(accountUri);
                // Stored under a URI with an empty path, which IsRoot treats as the root, while
                // its Uri stays the account URI.
                uriBuilder.Path = string.Empty;
                var fileInfo = rootFileTemplate.CreateFileSystemPathInfo( uriBuilder.Uri, accountUri);

                FileSystemPathInfoAddToCache(uriBuilder.Uri, fileInfo);
                return fileInfo;
            }
        }


        /// <summary>
        /// Get Google Drive path.
        /// </summary>
        /// <param name="relativePath">Note: "/" - represent "root" folder.</param>
        /// <returns>Uri for Google Drive path.</returns>
        private Uri RealPath(IFileSystemPath relativePath)
        {
            var uriBuilder = new UriBuilder(accountUri);
            // Example: account path "/enc" and a relative path printing as "/a/b/" give
            // "/enc/a/b"; trimming the trailing slash maps files and folders to the same URI form.
            uriBuilder.Path = (uriBuilder.Path + relativePath.ToString()).TrimEnd('/');
            
            return uriBuilder.Uri;
        }



        public IFileSystemPathInfo GetInfo(IFileSystemPath path, bool? exists)
        {
            var realPath = RealPath(path);
            // The path's directory flag is the hint used to build a placeholder of the right type
            // when the path doesn't exist.
            var result = GetInfoReal(realPath, exists, path.IsDirectory);
            logger.Trace("GetInfo " + path + "  exists = " + result.Exists.ToString());
            return result;
        }

        private FileSystemPathInfoGoogleDrive GetInfoReal( Uri  realPath, bool? exists, bool? isDirectory)
        {

            FileSystemPathInfoGoogleDrive result;
            lock (lockObj)
            {
                // Cached entries are returned as they are, even if stale; only uncached paths
                // reach Drive.
                if (realPath.IsRoot())
                {
                    result = CreateRootFileSystemPathInfo();
                }
                else
                {
                    var info = FileSystemPathInfoCached(realPath);
                    if (info != null)
                    {
                        result = info;
                    }
                    else
                    {
                        result = GetInfoForceReal(realPath, isDirectory);
                    }
                }
            }
            return result;
        }

        public FileSystemPathInfoGoogleDrive GetInfoForce(IFileSystemPath path)
        {
            var realPath = RealPath(path);
            // Bypasses the cache for the path itself, though its parent may still come from the
            // cache.
            return GetInfoForceReal(realPath, path.IsDirectory);
        }

        private FileSystemPathInfoGoogleDrive GetInfoForceReal(Uri realPath, bool? isDirectory)
        {
            if (realPath.IsRoot())
            {
                return CreateRootFileSystemPathInfo();
            }

            // An uncached parent is resolved through GetInfoReal as a folder, which recurses
            // upward until it reaches a cached ancestor or the root.
            var parentInfo = FileSystemPathInfoCached(realPath.ParentPath());
            if (parentInfo == null)
            {
                parentInfo = GetInfoReal(realPath.ParentPath(), null, true);
            }

            if (parentInfo == null)
            {
                throw new System.IO.FileNotFoundException("Error #5438760809-01: file not found", realPath.ToString());
            }

            // Under a placeholder parent the path cannot exist on Drive, so an Id-less placeholder
            // of the hinted type is cached and returned without a query; with no hint the type is
            // unknown and an exception is thrown.
            if (parentInfo != null && parentInfo.Exists == false)
            {
                if (!isDirectory.HasValue)
                {
                    throw new ApplicationException("Error #759238457238");
                }

                var fileTemplate = new File() { Kind = DefaultKind };

                fileTemplate.MimeType = isDirectory.Value ? FolderMimeType : FileMimeType;

                if (isDirectory.Value && !realPath.ToString().EndsWith("/"))
                {
                    realPath = realPath.ParentPath().Append(realPath.LastComponent());
                }
                var fileInfo = fileTemplate.CreateFileSystemPathInfo( accountUri, realPath);
                FileSystemPathInfoAddToCache(realPath, fileInfo);
                return fileInfo;
            }
            if (parentInfo == null || !parentInfo.Exists)
            {
                throw new System.IO.FileNotFoundException("Error #5438760809-00: file not found", realPath.ToString());
            }
            var listRequest = service.Files.List();
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote isn't doubled again: the name it's becomes it\'s.
            listRequest.Q = string.Format("'{0}' in parents and name = '{1}' and trashed=false", parentInfo.File.Id, realPath.LastComponent().Replace("\\", "\\\\").Replace("'", "\\'"));
            // Two results are enough to tell a unique match from duplicates; only exactly one
            // match is accepted and cached.
            listRequest.PageSize = 2;
            listRequest.Fields = "files(id,kind,mimeType,name,size,createdTime,modifiedTime),kind,nextPageToken";

            IList<File> files = null;
            try
            {
                files = listRequest.Execute().Files;
                if (files != null && files.Count == 1)
                {
                    var infoGD = files.Single().CreateFileSystemPathInfo( accountUri, realPath);
                    FileSystemPathInfoAddToCache(realPath, infoGD);

                    return infoGD;
                }
            }
            catch (Exception ex)
            {
                ex.Process();
                throw;
            }

            // With no unique match, the account folder or one of its ancestors still resolves, as
            // a placeholder, so the account path can be used before it exists on Drive. Example:
            // account path "/enc/data" and a path "/enc" take this branch.
            if (accountUri.LocalPath.TrimEnd('/').Contains(realPath.LocalPath.TrimEnd('/')))
            {
                var emptyFileInfo = new File() { Kind = DefaultKind, MimeType = isDirectory.Value ? FolderMimeType : FileMimeType }
                    .CreateFileSystemPathInfo(accountUri, realPath);
                FileSystemPathInfoAddToCache(realPath, emptyFileInfo);
                return emptyFileInfo;
            }

            throw new System.IO.FileNotFoundException("Error #5438760809: file not found", realPath.ToString());
        }


        public Stream OpenFileRead(IFileSystemPath path)
        {
            var realUri = RealPath(path);
            return OpenFileReadReal(realUri);
        }

        private Stream OpenFileReadReal(Uri path)
        {
            lock (lockObj)
            {
                // Resolved as a file; only the fields needed for the download are requested.
                var resultFile = service.Files.Get(GetInfoReal(path, null, false).File.Id);
                resultFile.Fields = "id,md5Checksum,mimeType,name,size,webContentLink,viewersCanCopyContent,writersCanShare";
                File templateEmpty = resultFile.Execute();
                templateEmpty.ViewersCanCopyContent = true;
                templateEmpty.WritersCanShare = true;


                try
                {
                    // Downloads through the service's HTTP client, which carries the user
                    // credential; the call blocks on the task while it holds the lock.
                    return service.HttpClient.GetStreamAsync(templateEmpty.WebContentLink).Result;
                }
                catch (Exception ex)
                {
                    ex.Process();
                    throw;
                }
            }
        }

        public Stream OpenFileWrite(IFileSystemPath path)
        {
            Uri realUri = RealPath(path);

            return OpenFileWriteReal(realUri);
        }

        private Stream OpenFileWriteReal(Uri realUri)
        {
            lock (lockObj)
            {
                var tempFileName = Path.GetTempFileName();

                Action afterCloseEvent = () =>
                {
                    // Prepare pathInfo
                    FileSystemPathInfoGoogleDrive pathInfo = null;
                    try
                    {
                        // A missing file leaves pathInfo null, which the next call uses to clear
                        // any stale cache entry.
                        pathInfo = GetInfoReal(realUri, null,  false);
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                    }
                    // Check cache
                    FileSystemPathInfoAddToCache(realUri, pathInfo);
                    // A cached placeholder has no Id, so only an entry that exists on Drive is
                    // overwritten; otherwise a new file is created.
                    var existingId = pathInfo != null && pathInfo.Exists ? pathInfo.File.Id : null;
                    if (!ExistsReal(realUri.ParentPath()))
                    {
                        CreateDirectoryReal(realUri.ParentPath());
                    }
                    // After the check above, the parent is expected in the cache, and its Id links
                    // the new file to it.
                    var parentInfo = FileSystemPathInfoCached(realUri.ParentPath());

                    var fileTemplate = new File();
                    fileTemplate.Name = realUri.LastComponent();
                    fileTemplate.MimeType = FileMimeType;
                    fileTemplate.Parents = new List<string>();
                    fileTemplate.Parents.Add(parentInfo.File.Id);
                    pathInfo = fileTemplate.CreateFileSystemPathInfo(accountUri, realUri);

                    try
                    {
                        var fileInfo = new FileInfo(tempFileName);
                        // An empty new file is created as metadata only, with no upload.
                        if (fileInfo.Length == 0 && existingId == null)
                        {
                            // The reply carries the new Id and is cached directly, so no polling
                            // is needed on this branch.
                            var resultFile = service.Files.Create(pathInfo.File).Execute();
                            var createdInfo = resultFile.CreateFileSystemPathInfo( accountUri,  realUri);

                            FileSystemPathInfoAddToCache(realUri, createdInfo);
                        }
                        else
                        {
                            using (var stream = new FileStream(tempFileName, FileMode.Open))
                            {
                                // An earlier file with the same name gets the new content.
                                var request = existingId == null ? (ResumableUpload)service.Files.Create(pathInfo.File, stream, FileMimeType) : service.Files.Update(new File(), existingId, stream, FileMimeType);
                                // A status other than completed is turned into an exception, which
                                // clears the cache entry below.
                                if (request.Upload().Status != Google.Apis.Upload.UploadStatus.Completed)
                                {
                                    throw new ApplicationException("Error #89345763489");
                                }


                                while (true)
                                {
                                    Thread.Sleep(1000);
                                    // checking 
                                    try
                                    {
                                        // Polls once a second until Drive returns the name; the
                                        // found entry replaces the template info.
                                        pathInfo = GetInfoForceReal(realUri,  false);
                                        break;
                                    }
                                    catch (System.IO.FileNotFoundException)
                                    {
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        ex.Process();

                        // Dropping the entry makes the next lookup go back to Drive after a failed
                        // write.
                        FileSystemPathInfoAddToCache(realUri, null);
                        throw;
                    }
                    finally
                    {
                        System.IO.File.Delete(tempFileName);
                    }

                };

                // Same arrangement as CreateFileReal: the upload runs after close and takes the
                // static lock again.
                return new AfterCloseWriteStream(() => new FileStream(tempFileName, FileMode.Create), () => { lock (lockObj) afterCloseEvent(); });
            }
        }


        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Also releases the cached metadata; the flag keeps a second call from
                    // disposing the service again.
                    service.Dispose();

                    foreach (var item in cache.Values)
                    {
                        item.Clear();
                    }
                    cache.Clear();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Copy from https://developers.google.com/drive/v3/web/quickstart/dotnet
        /// </summary>
        /// <returns></returns>
        private DriveService CreateDriveService(string googleEmailAccount)
        {
            UserCredential credential;

            // Client secrets are read from a resource embedded in this assembly.
            using (var stream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream("SharpFileSystem.GoogleDrive.Properties.client_secret.apps.googleusercontent.com.json"))
            {
                string credPath = System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.Personal);
                credPath = Path.Combine(credPath, ".credentials");

                // Blocks until authorization ends; tokens are stored per account name in a
                // ".credentials" folder under the user's personal folder, so later runs can reuse
                // them.
                credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                    GoogleClientSecrets.Load(stream).Secrets,
                    Scopes,
                    googleEmailAccount,
                    CancellationToken.None,
                    new FileDataStore(credPath, true)).Result;
            }

            // Create Drive API service.
            var service = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName,
                // Unset, the service keeps Google's own address.
                BaseUri = Environment.GetEnvironmentVariable("ENCFS_GDRIVE_BASE_URI")
            });


            var aboutRequest = service.About.Get();
            aboutRequest.Fields = "user";
            var currentUser = aboutRequest.Execute().User.EmailAddress;
            // The signed-in account must match the one named in the account URI, ignoring case;
            // otherwise the service is disposed and access is refused.
            if (!String.Equals(currentUser, googleEmailAccount, StringComparison.InvariantCultureIgnoreCase))
            {
                service.Dispose();
                service = null;
                throw new System.UnauthorizedAccessException();
            }

            return service;
        }
    }
}
