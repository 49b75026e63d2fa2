using System;
using EncFS;
using google = Google.Apis.Drive.v3.Data;
namespace EncFSFileProvider.GoogleDrive
{
	/// <summary>
	/// An entry of a volume in a Drive account: the path of uri below rootUri, with the Drive file.
	/// </summary>
	public class EncFSFileInfoEncFSFileProviderGoogleDrive : EncFSFileInfo
	{
		public google.File File { get; private set; }

		public EncFSFileInfoEncFSFileProviderGoogleDrive (Uri rootUri, Uri uri, bool isDirectory, DateTime modified, long size, google.File file)
			: base (PathBelow (rootUri, uri), isDirectory, modified, size)
		{
			File = file;
		}

		private static EncFSPath PathBelow (Uri rootUri, Uri uri)
		{
			string below = Uri.UnescapeDataString (uri.AbsolutePath).Substring (Uri.UnescapeDataString (rootUri.AbsolutePath).TrimEnd ('/').Length);
			return EncFSPath.Root.Combine (below, EncFSPath.AbsoluteSubpathHandling.UseAsRelative);
		}
	}
}
