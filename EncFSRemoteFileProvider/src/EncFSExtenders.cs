/*
 * Extension methods on EncFSVolume that tell apart an existing directory and an existing file at a
 * path.
 */
namespace EncFSRemoteFileProvider
{
    using EncFS;

    public static class EncFSExtenders
    {
        public static bool IsDirectoryExists(this EncFSVolume volume, EncFSPath directoryName)
        {
            // Short-circuit: GetFile is only called once PathExists has returned true.
            return volume.PathExists(directoryName) && volume.GetFile(directoryName).IsDirectory;
        }

        public static bool IsFileExists(this EncFSVolume volume, EncFSPath fileName)
        {
            return volume.PathExists(fileName) && !volume.GetFile(fileName).IsDirectory;
        }
    }
}
