/*
 * Sets up throwaway test servers: it seeds a temporary database folder and starts a Python SQL
 * Server stub and a pyftpdlib FTP server, each on its own free loopback port. The constructor
 * returns only after both servers accept TCP connections. Dispose kills both processes and deletes
 * the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace 数据备份.Tests
{
    /// <summary>
    /// 测试用的替身服务器：stubs/sqlserver.py 与 pyftpdlib
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Recurses upward from the build output folder and stops at the first ancestor that
        /// contains a stubs folder.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "数据备份测试" + Guid.NewGuid().ToString("N"));
        public readonly int SqlPort = FreePort(), FtpPort = FreePort();
        private readonly Process sql, ftp;

        public StandIns()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "db"));
            Directory.CreateDirectory(Path.Combine(Dir, "ftp"));
            // db1 gets 100000 random bytes, so each run has new content to compare after a round
            // trip.
            byte[] data = new byte[100000];
            new Random().NextBytes(data);
            File.WriteAllBytes(Database("db1"), data);
            File.WriteAllText(Database("db2"), "db2");
            sql = Start(Path.Combine(Root, "stubs", "sqlserver.py") + " " + SqlPort + " \"" + Path.Combine(Dir, "db") + "\"", SqlPort);
            // Starts FTP with write access, login backup/backup, rooted at the ftp folder.
            ftp = Start("-m pyftpdlib -i localhost -p " + FtpPort + " -w -u backup -P backup -d \"" + Path.Combine(Dir, "ftp") + "\"", FtpPort);
        }

        public string Database(string name)
        {
            return Path.Combine(Dir, "db", name + ".mdf");
        }

        public void Dispose()
        {
            sql.Kill();
            ftp.Kill();
            Directory.Delete(Dir, true);
        }

        private static Process Start(string arguments, int port)
        {
            Process p = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false, RedirectStandardError = true });
            // Drains stderr asynchronously so the child cannot block on a full pipe.
            p.BeginErrorReadLine();
            // Polls every 100 ms and rethrows the last SocketException after 102 failed attempts,
            // about ten seconds.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("localhost", port).Close(); return p; }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(100); }
            }
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port, and the listener is stopped so the
            // server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot(string dir)
        {
            return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
