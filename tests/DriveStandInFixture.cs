using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using GoogleDriveStandIn;

namespace EncFS.Tests
{
    /// <summary>
    /// Starts the Drive stand-in on a free port of 127.0.0.1 for alice@example.com and points
    /// the Drive parts at it.
    /// </summary>
    public sealed class DriveStandInFixture : IDisposable
    {
        public const string Account = "alice@example.com";

        private readonly WebApplication _app;

        public DriveStandInFixture()
        {
            var port = FreePort();
            _app = DriveStandIn.Create(new[] { "--urls", "http://127.0.0.1:" + port }, Account);
            _app.StartAsync().Wait();
            // Set only after the server has started. Environment variables are process-wide, so
            // every later reader in the process gets this base URI.
            Environment.SetEnvironmentVariable("ENCFS_GDRIVE_BASE_URI", "http://127.0.0.1:" + port + "/drive/v3/");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so the caller can bind
            // that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
        }
    }
}
