using System;
using System.IO;

// The FTP server tests start servers and clients in this process; run one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EncFS.Tests
{
    /// <summary>
    /// Copies of the volumes under tests/data, made by Debian's encfs with the password "secret".
    /// </summary>
    public static class TestData
    {
        public const string Password = "secret";

        public static string CopyVolume(string name)
        {
            var target = NewFolder();
            Copy(new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "data", name)), target);
            return target;
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "encfs-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private static void Copy(DirectoryInfo source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in source.GetFiles())
                file.CopyTo(Path.Combine(target, file.Name));
            foreach (var dir in source.GetDirectories())
                Copy(dir, Path.Combine(target, dir.Name));
        }

        public static string LongText()
        {
            var chars = new char[3000];
            for (var i = 0; i < chars.Length; i++)
                chars[i] = (char)('A' + (i * 7) % 26);
            return new string(chars);
        }
    }
}
