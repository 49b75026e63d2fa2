/*
 * Extension helpers that treat a Uri's path as a slash-separated location, used to test for the
 * root, step to the parent, append a name and take the last segment. They also turn Drive file
 * metadata into a file-info object.
 */
using System;
using google = Google.Apis.Drive.v3.Data;
namespace EncFSFileProvider.GoogleDrive
{
	public static class Extender
	{

		public static bool IsRoot (this Uri uri)
		{
			return string.IsNullOrWhiteSpace (uri.LocalPath) || uri.LocalPath == "/";
		}
		public static Uri ParentPath (this Uri uri)
		{
			// The root has no parent, so this throws.
			if (IsRoot (uri)) {
				throw new ApplicationException ();
			}
			UriBuilder b = new UriBuilder (uri);

			string trimmed = b.Path.TrimEnd ('/');
			// Example: /a/b/ trims to /a/b, and cutting at its last slash gives /a.
			b.Path = trimmed.Remove (trimmed.LastIndexOf ("/"));

			return b.Uri;
		}
		public static Uri Append (this Uri uri, string name)
		{
			UriBuilder b = new UriBuilder (uri);

			b.Path = b.Path.TrimEnd ('/') + "/" + name;
			return b.Uri;
		}
		public static string LastComponent (this Uri uri)
		{
			if (IsRoot (uri)) {
				throw new ApplicationException ();
			}
			var b = new UriBuilder (uri);

			string path = b.Path.TrimEnd ('/');
			// Example: /a/b/ gives b.
			return path.Substring (path.LastIndexOf ("/") + 1);
		}
		public static void Process (this Exception ex)
		{

		}

		public static bool IsDirectory(this google.File file)
		{
			return file.Kind == "drive#file" && file.MimeType == "application/vnd.google-apps.folder";

		}
		public static EncFSFileInfoEncFSFileProviderGoogleDrive CreateFileSystemPathInfo(this google.File file, Uri rootUri, Uri uri)
		{
			// A missing modified time falls back to the current time, and a missing size falls
			// back to 0.
			return new  EncFSFileInfoEncFSFileProviderGoogleDrive(rootUri,uri , file.IsDirectory (), file.ModifiedTime.HasValue ? file.ModifiedTime.Value : DateTime.Now, file.Size.HasValue ? file.Size.Value : 0,file);
		}
	}
}
