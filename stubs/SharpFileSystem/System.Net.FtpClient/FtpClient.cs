// Stand-in for the System.Net.FtpClient package, which no registry serves: FluentFTP, which is,
// does the work (Host, Port, Credentials and Connect are its own).
namespace System.Net.FtpClient
{
    public class FtpClient : FluentFTP.FtpClient
    {
    }
}
