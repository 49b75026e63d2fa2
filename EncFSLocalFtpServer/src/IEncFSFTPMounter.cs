namespace EncFSLocalFtpServer
{
    /// <summary>
    /// Serves an EncFS volume over FTP from Mount until Umount.
    /// </summary>
    public interface IEncFSFTPMounter
    {
        bool Mount();
        bool Umount();
    }
}
