using NLog;

namespace EncFs.Windows.Forms.UI.Common
{
    public static class FWExtensions
    {
        private static readonly Logger logger = LogManager.GetLogger("EncFSLocalFtpServer");

        /// <summary>
        /// Writes a line to the log.
        /// </summary>
        public static void Logging(string message)
        {
            logger.Info(message);
        }
    }
}
