using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace selvovio.Tests
{
    /// <summary>
    /// stubs/update_server.py를 한 번만 띄우고, 프록시 설정으로 http://update.example을 그쪽으로 보냅니다.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string ServerUrl = "http://update.example";
        public readonly string ReleasesDir = Path.Combine(Path.GetTempPath(), "releases_" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _process;

        public StubServer()
        {
            Directory.CreateDirectory(ReleasesDir);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "update_server.py")))
                dir = Path.GetDirectoryName(dir);
            _process = Process.Start(new ProcessStartInfo("python3")
            {
                Arguments = string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(dir, "stubs", "update_server.py"), ReleasesDir, Port),
                UseShellExecute = false
            });
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
        }

        /// <summary>
        /// releases/app/version.zip 경로를 돌려줍니다. 파일은 테스트가 씁니다.
        /// </summary>
        public string ReleasePath(string app, string version)
        {
            Directory.CreateDirectory(Path.Combine(ReleasesDir, app));
            return Path.Combine(ReleasesDir, app, version + ".zip");
        }

        public void Dispose()
        {
            _process.Kill();
            Directory.Delete(ReleasesDir, true);
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubServer>
    {
    }
}
