// Stand-in for Google Drive (v3) and its sign-in, which can't be had here. It serves, on
// 127.0.0.1, the calls that GDriveFileSystem makes, with the files of each account in memory, and
// writes for each account the token that Google's sign-in would have stored.
//
//   dotnet run --project stubs/GoogleDrive -- --urls http://127.0.0.1:5099 --account alice@example.com
//
// Point the Drive parts at it with ENCFS_GDRIVE_BASE_URI=http://127.0.0.1:5099/drive/v3/
using System;
using System.Linq;

namespace GoogleDriveStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var accounts = args.Where((arg, i) => i > 0 && args[i - 1] == "--account").ToArray();
            var app = DriveStandIn.Create(args, accounts);
            Console.WriteLine("Drive stand-in for " + string.Join(", ", accounts));
            app.Run();
        }
    }
}
