/*
 * Runs the built backup program under mono the way a user would, each test in its own folder with
 * a freshly written config. Run aims the connection string and appSettings at the fixture's ports
 * and the test folder, and puts the stubs folder first on PATH. It then captures console output
 * and backup.log for the tests to inspect, along with the local, share and FTP folders and the
 * unpacked archives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace 数据备份.Tests
{
    /// <summary>
    /// 像用户一样运行编译好的 数据备份.exe，配置指向临时目录与替身
    /// </summary>
    public class BackupTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;
        private readonly string dir, today = DateTime.Now.ToString("yyyyMMdd");
        private string output, log;

        public BackupTests(StandIns standIns)
        {
            this.standIns = standIns;
            // xUnit builds a new instance per test, so every test gets its own GUID folder and
            // share root.
            dir = Path.Combine(standIns.Dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "share"));
        }

        /// <summary>
        /// 以 mono 运行程序，settings 为 "键=值"，返回 LocalPath
        /// </summary>
        private string Run(string args, params string[] settings)
        {
            string exe = Path.Combine(dir, "数据备份.exe");
            // With the program copied here, Application.ExecutablePath, and so backup.log, point
            // into this folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "数据备份.exe"), exe);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ntpta.dll"), Path.Combine(dir, "ntpta.dll"));
            XDocument config = XDocument.Load(Path.Combine(StandIns.Root, "src", "数据备份", "App.config"));
            config.Descendants("connectionStrings").Elements().Single().SetAttributeValue("connectionString", "Data Source=localhost," + standIns.SqlPort + ";User ID=sa;Password=sa");
            // FTPRoot is the GUID folder name, so uploads land under ftp/<guid> in the fixture's
            // folder.
            string[] defaults = { "ShareBack=N", "FTPBack=N", "LocalPath=" + Path.Combine(dir, "local"), "RemoteShare=" + Path.Combine(dir, "share"), "FTPServer=localhost:" + standIns.FtpPort, "FTPRoot=" + Path.GetFileName(dir) };
            // Defaults come first, so a setting passed by the test is applied after them and wins.
            // Single throws if App.config lacks the key.
            foreach (string setting in defaults.Concat(settings))
                config.Descendants("appSettings").Elements().Single(e => (string)e.Attribute("key") == setting.Split('=')[0]).SetAttributeValue("value", setting.Substring(setting.IndexOf('=') + 1));
            // Saved as <exe>.config, the file ConfigurationManager reads for that executable.
            config.Save(exe + ".config");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // Executables in stubs are found before system ones, so the program's WinRAR.exe and
            // net.exe starts look there first.
            info.EnvironmentVariables["PATH"] = Path.Combine(StandIns.Root, "stubs") + ":" + info.EnvironmentVariables["PATH"];
            // A UTF-8 locale keeps the Chinese console text intact for the string assertions.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process p = Process.Start(info))
            {
                // The program's input is closed at once, and output is read fully before waiting,
                // so a full pipe cannot stall the run.
                p.StandardInput.Close();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            log = File.Exists(Path.Combine(dir, "backup.log")) ? File.ReadAllText(Path.Combine(dir, "backup.log")) : "";
            return Path.Combine(dir, "local");
        }

        /// <summary>
        /// 备份目录中唯一的压缩包
        /// </summary>
        private static string Archive(string folder)
        {
            // Single fails the test unless the folder holds exactly one file, which holds because
            // the program deletes the .bak.
            return Directory.GetFiles(folder).Single();
        }

        private static byte[] Unpack(string archive, string password)
        {
            // x -so extracts to standard output, which is read whole before the exit code is
            // checked.
            ProcessStartInfo info = new ProcessStartInfo("7z", "x -so -p" + password + " \"" + archive + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            using (MemoryStream data = new MemoryStream())
            {
                p.StandardOutput.BaseStream.CopyTo(data);
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return data.ToArray();
            }
        }

        [Theory]
        [InlineData("1", "_full_", "成功完全备份")]
        [InlineData("2", "_", "完成差异备份")]
        public void BackupPacksEachDatabaseWithPassword(string type, string infix, string logged)
        {
            // Relies on App.config listing db1 and db2 and setting the WinRAR password to
            // backup123.
            string local = Run(type);
            foreach (string db in new[] { "db1", "db2" })
            {
                string archive = Archive(Path.Combine(local, today, db));
                // Full backups are named db1_full_yyyyMMdd_HHmmss.rar; differential ones are db1_
                // followed by the same stamp.
                Assert.Matches("^" + db + infix + @"\d{8}_\d{6}\.rar$", Path.GetFileName(archive));
                // The unpacked bytes must equal what the fixture gives for that database.
                Assert.Equal(File.ReadAllBytes(standIns.Database(db)), Unpack(archive, "backup123"));
                Assert.Contains(logged + "【" + db + "】", log);
            }
            Assert.DoesNotContain("【错误】", log);
        }

        [Fact]
        public void ShareBackCopiesArchiveToShare()
        {
            string local = Run("2", "ShareBack=Y");
            string archive = Archive(Path.Combine(local, today, "db1"));
            // The expected path assumes the configured RemoteDBPath puts backups under share/db.
            Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(Path.Combine(dir, "share", "db", today, "db1", Path.GetFileName(archive))));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public void FTPBackUploadsArchive(string type)
        {
            string local = Run(type, "FTPBack=Y");
            string archive = Archive(Path.Combine(local, today, "db1"));
            Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(Path.Combine(standIns.Dir, "ftp", Path.GetFileName(dir), today, "db1", Path.GetFileName(archive))));
            Assert.Contains("上传FTP成功", output);
            Assert.DoesNotContain("【错误】", log);
        }

        [Fact]
        public void FullBackupDeletesExpiredBackups()
        {
            // Folders 6, 7 and 9 days old exist in all three roots. The expectation
            // {true,false,false} below matches a DurationDays of 7, which keeps only the 6-day
            // folder.
            string[] days = { DateTime.Now.AddDays(-6).ToString("yyyyMMdd"), DateTime.Now.AddDays(-7).ToString("yyyyMMdd"), DateTime.Now.AddDays(-9).ToString("yyyyMMdd") };
            string[] roots = { Path.Combine(dir, "local"), Path.Combine(dir, "share", "db"), Path.Combine(standIns.Dir, "ftp", Path.GetFileName(dir)) };
            foreach (string root in roots)
                foreach (string day in days)
                {
                    Directory.CreateDirectory(Path.Combine(root, day, "db1"));
                    File.WriteAllText(Path.Combine(root, day, "db1", "db1.rar"), "");
                }
            Run("1", "ShareBack=Y", "FTPBack=Y");
            foreach (string root in roots)
            {
                Assert.Equal(new[] { true, false, false }, days.Select(day => Directory.Exists(Path.Combine(root, day))));
                Assert.True(Directory.Exists(Path.Combine(root, today, "db1")));
            }
        }

        [Theory]
        [InlineData("Y", true)]
        [InlineData("N", false)]
        public void AutoShrinkDatabaseShrinksAfterFullBackup(string setting, bool shrunk)
        {
            Run("1", "AutoShrinkDatabase=" + setting);
            foreach (string db in new[] { "db1", "db2" })
            {
                // Shrinking happens only with Y, and both console and log report it for each
                // database.
                Assert.Equal(shrunk, output.Contains("成功压缩数据库【" + db + "】"));
                Assert.Equal(shrunk, log.Contains("成功压缩数据库【" + db + "】"));
            }
            Assert.DoesNotContain("【错误】", log);
        }

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            // An empty argument string passes no arguments, which prints the usage text.
            Run("");
            Assert.Contains("参数错误！", output);
        }

        [Fact]
        public void UnknownDatabaseEndsInServerError()
        {
            // The server's error text must reach both console and log through Main's catch.
            Run("1", "FullBackDatabase=nodb");
            Assert.Contains("Database 'nodb' does not exist", output);
            Assert.Contains("【错误】Database 'nodb' does not exist", log);
        }
    }
}
