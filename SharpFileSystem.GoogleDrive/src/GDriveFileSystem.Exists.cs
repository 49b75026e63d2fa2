namespace SharpFileSystem.GoogleDrive
{
    using System;
    using System.IO;

    public partial class GDriveFileSystem
    {
        /// <summary>
        /// A path that Drive does not hold, or that is only a placeholder without an Id, does not
        /// exist.
        /// </summary>
        private bool ExistsReal(Uri path)
        {
            try
            {
                return GetInfoReal(path, null, false).Exists;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }
    }
}
