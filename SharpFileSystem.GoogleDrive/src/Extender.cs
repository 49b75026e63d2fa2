/*
 * Extension helpers treat a Uri's path as a slash-separated Drive path and classify Drive File
 * records, so the file system can step from a path to its parent, its last name and its children.
 * ParentPath and LastComponent reject the root, which IsRoot defines as an empty or "/" path.
 */
namespace SharpFileSystem.GoogleDrive
{
    using global::Google.Apis.Drive.v3.Data;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class Extender
    {
        public static bool IsRoot(this Uri uri)
        {
            return string.IsNullOrWhiteSpace(uri.LocalPath) || uri.LocalPath == "/";
        }
        public static Uri ParentPath(this Uri uri)
        {
            if (uri.IsRoot()) throw new ApplicationException();
            var uriBuilder = new UriBuilder(uri);
            // The trailing slash is trimmed first, so "/a/b" and "/a/b/" both give "/a".
            var trimmed = uriBuilder.Path.TrimEnd('/');
            // Example: "/a" gives an empty path, which IsRoot then treats as the root.
            uriBuilder.Path = trimmed.Remove(trimmed.LastIndexOf("/"));
            return uriBuilder.Uri;
        }
        public static Uri Append(this Uri uri, string name)
        {
            var uriBuilder = new UriBuilder(uri);
            // Plain string joining: "/a" with "b" gives "/a/b".
            uriBuilder.Path = uriBuilder.Path + "/" + name;
            return uriBuilder.Uri;
        }
        public static string LastComponent(this Uri uri)
        {
            if (uri.IsRoot()) throw new ApplicationException();
            var uriBuilder = new UriBuilder(uri);
            string s = uriBuilder.Path.TrimEnd('/');
            // Example: "/a/b/" yields "b", and a top-level "/a" yields "a" because the leading
            // slash sits at index 0.
            s = s.Substring(s.LastIndexOf("/") + 1);
            return s;
        }

        public static bool IsDirectory(this File file)
        {
            // The kind and the folder MIME type must both match, so a File whose Kind is unset
            // counts as a file.
            return file.Kind == FileSystemPathInfoGoogleDrive.DefaultKind && file.MimeType == FileSystemPathInfoGoogleDrive.FolderMimeType;
        }

        /// <summary>
        /// Create FileSystemPath from parent path and file. If file is directory, then method create DIRECTORY path.
        /// </summary>
        /// <param name="parentPath"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static IFileSystemPath Append(this IFileSystemPath parentPath, File file)
        {
            if (file.IsDirectory()) return parentPath.AppendDirectory(file.Name);
            else return parentPath.AppendFile(file.Name);
        }
        public static FileSystemPathInfoGoogleDrive CreateFileSystemPathInfo(this File file, Uri rootUri,  Uri uri)
        {
            return new FileSystemPathInfoGoogleDrive(rootUri, uri, file);
        }
        public static void Process(this Exception ex)
        {
            // Only writes the exception to the console; callers rethrow it themselves.
            System.Console.WriteLine("An error occurred: " + ex.ToString());
        }
    }
}
