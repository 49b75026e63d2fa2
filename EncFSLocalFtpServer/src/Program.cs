/*
 * Command-line entry that serves one EncFS volume over FTP on the loopback address. It parses the
 * port and the volume address, takes the password from standard input, mounts, prints the server
 * address, waits, then unmounts, and turns each failure into an exit code.
 */
using System;

namespace EncFSLocalFtpServer
{
    /// <summary>
    /// EncFSLocalFtpServer &lt;port&gt; &lt;volume-uri&gt; [--create] [--config &lt;settings-uri&gt;]
    /// The password is the first line of standard input; the server stops at the next line or at
    /// the end of input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A missing argument or a port that does not parse as unsigned gives the usage text
            // and exit code 2.
            if (args.Length < 2 || !uint.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: EncFSLocalFtpServer <port> <volume-uri> [--create] [--config <settings-uri>]");
                return 2;
            }
            // A flag counts only after the two leading arguments; a --config with no value after
            // it is ignored.
            var create = Array.IndexOf(args, "--create") > 1;
            var configIndex = Array.IndexOf(args, "--config");
            var config = configIndex > 1 && configIndex + 1 < args.Length ? new Uri(args[configIndex + 1]) : null;
            // Read before mounting and handed over as a function; at the end of input it is null.
            var password = Console.ReadLine();
            try
            {
                using (var mounter = new EncFSFTPMounter(port, new Uri(args[1]), () => password, config, create))
                {
                    // A failed Mount is reported as a missing password and ends with exit code 1.
                    if (!mounter.Mount())
                    {
                        Console.Error.WriteLine("No password was given.");
                        return 1;
                    }
                    Console.WriteLine("ftp://127.0.0.1:" + port + "/");
                    Console.ReadLine();
                    mounter.Umount();
                }
                return 0;
            }
            catch (Exception ex)
            {
                // The innermost exception's message is printed, with exit code 1.
                Console.Error.WriteLine(ex.GetBaseException().Message);
                return 1;
            }
        }
    }
}
