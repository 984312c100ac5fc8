/*
 * Backs up the configured SQL Server databases according to the single argument: 1 makes full
 * backups and then removes expired date folders, 2 makes differential backups. For each database
 * it writes a .bak under LocalPath/yyyyMMdd/database, packs it into a password-protected .rar with
 * WinRAR and deletes the .bak. It can also copy the .rar to a share and upload it over FTP. Each
 * step is logged to backup.log beside the executable. The static roots are computed from
 * configuration when the class loads, before Main runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace 数据备份
{
    class Program
    {
        /// <summary>
        /// These initializers run before Main, so a missing LocalPath, RemoteShare, RemoteDBPath or
        /// FTPRoot key fails outside Main's try and reaches neither the log nor the error message.
        /// </summary>
        static string localroot = AppConfig.LocalBackPath + Path.DirectorySeparatorChar;
        static string shareroot = AppConfig.RemoteShare+AppConfig.RemoteDBPath + Path.DirectorySeparatorChar;
        static string ftproot = AppConfig.FTPRoot;
        /// <summary>
        /// Set in Main to separator + yyyyMMdd, then given a trailing separator once the date
        /// folders exist.
        /// </summary>
        static string backpath = "";
        static void Main(string[] args)
        {
            string backType="";
            string bakFile="";
            string rarFile="";
            // The log sits beside the executable whatever the current directory is; true keeps the
            // lines of earlier runs.
            string logpath = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "backup.log");
            ntpta.Common.Log log = new ntpta.Common.Log(logpath,true);
            // Exactly one argument is required. "1" and "2" pick a mode; any other single value
            // does no backup.
            if (args.Length == 1)
                backType = args[0];
            else
            {
                Console.WriteLine("参数错误！1-完全备份;2-差异备份");
                Console.Write("按任意键退出...");
                Console.ReadKey(true);
                return;
            }
            try
            {
                // The share is connected before any share folder is checked or created.
                if (AppConfig.ShareBack)
                    Console.WriteLine(Login.Connect());
                // backpath becomes "/yyyyMMdd" for today, and each database then gets backdir
                // "/yyyyMMdd/db1/" under both roots.
                backpath = Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd");
                if (!Directory.Exists(localroot + backpath))//是否存在
                    Directory.CreateDirectory(localroot + backpath);//不存在的话创建

                if (AppConfig.ShareBack)
                {
                    if (!Directory.Exists(shareroot + backpath))//是否存在
                        Directory.CreateDirectory(shareroot + backpath);//不存在的话创建
                }
                backpath += Path.DirectorySeparatorChar;
                string backdir="";
                if (backType == "1")
                {
                    log.WriteLine("=================" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 完整备份=================");
                    foreach (string database in AppConfig.FullBackDatabases)
                    {
                        backdir = backpath + database;
                        if (!Directory.Exists(localroot + backdir))//是否存在
                            Directory.CreateDirectory(localroot + backdir);//不存在的话创建
                        if (AppConfig.ShareBack)
                        {
                            if (!Directory.Exists(shareroot + backdir))//是否存在
                                Directory.CreateDirectory(shareroot + backdir);//不存在的话创建
                        }
                        backdir = backdir + Path.DirectorySeparatorChar;
                        bakFile = database+"_full_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
                        rarFile = database + "_full_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".rar";
                        Console.WriteLine("正在完全备份【" + database + "】");
                        log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 正在完全备份【" + database + "】");
                        // T-SQL accepts variables for the database name and the backup file, so
                        // both are passed as parameters. INIT overwrites any backup sets already
                        // in that file.
                        string sql = "BACKUP DATABASE @database TO DISK = @disk WITH INIT , NAME = @name;";
                        SqlParameter[] parameters = { new SqlParameter("@database", database), new SqlParameter("@disk", localroot + backdir + bakFile), new SqlParameter("@name", database + "完全备份") };
                        // Uses a 600-second timeout instead of the 30-second default, because the
                        // whole backup runs inside this one command.
                        ntpta.Database.SqlHelper.ExecuteNonQuery(AppConfig.LocalDBConnString, System.Data.CommandType.Text,sql, 600, parameters);

                        Console.WriteLine("正在压缩文件...");
                        ntpta.Common.WinRAR.RAR(bakFile, localroot + backdir, rarFile, AppConfig.WinRARPassword);
                        // Removing the .bak leaves only the .rar in the folder.
                        File.Delete(localroot + backdir + bakFile);

                        if (AppConfig.ShareBack)
                        {
                            Console.WriteLine("正在备份到共享服务器...");
                            // true overwrites a file of the same name already on the share.
                            File.Copy(localroot + backdir + rarFile, shareroot + backdir + rarFile, true);
                        }
                        // Uploads to FTPRoot/yyyyMMdd/database/ under the same file name.
                        if (AppConfig.FTPBack)
                            UploadFTP(localroot + backdir + rarFile, DateTime.Now.ToString("yyyyMMdd") + "/" + database + "/", Path.GetFileName(localroot + backdir + rarFile));
                        log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 成功完全备份【" + database + "】-> " + rarFile);
                        Console.WriteLine("已成功完全备份【"+database+"】");
                        if (AppConfig.AutoShrinkDatabase)
                        {
                            log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 压缩数据库...【" + database+"】");
                            Console.WriteLine("压缩数据库...【" + database + "】");

                            // Database names cannot be parameters in these statements, so each is
                            // bracket-quoted with ']' doubled: a]b becomes [a]]b]. Both commands
                            // use the 30-second default timeout.
                            ntpta.Database.SqlHelper.ExecuteNonQuery(AppConfig.LocalDBConnString, System.Data.CommandType.Text, "backup log [" + database.Replace("]", "]]") + "] with no_log");//截断日志
                            ntpta.Database.SqlHelper.ExecuteNonQuery(AppConfig.LocalDBConnString, System.Data.CommandType.Text, "dbcc shrinkdatabase ([" + database.Replace("]", "]]") + "])");

                            Console.WriteLine("成功压缩数据库【" + database + "】");
                            log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 成功压缩数据库【" + database + "】");
                        }
                    }
                    //清理掉DurationDays天前及更早的备份文件
                    foreach (DateTime tmpTime in ExpiredDays(DateTime.Now.AddDays(-1 * AppConfig.DurationDays)))
                    {
                        // Each expired date is removed from every location, whichever of them
                        // listed it; a location without that folder is skipped.
                        if (Directory.Exists(localroot + tmpTime.ToString("yyyyMMdd")))
                        {
                            Console.WriteLine("清理过期备份..." + localroot + tmpTime.ToString("yyyyMMdd"));
                            Directory.Delete(localroot + tmpTime.ToString("yyyyMMdd"), true);
                            log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 清理过期备份..." + localroot + tmpTime.ToString("yyyyMMdd"));
                        }
                        if (AppConfig.ShareBack)
                        {
                            if (Directory.Exists(shareroot + tmpTime.ToString("yyyyMMdd")))
                            {
                                Directory.Delete(shareroot + tmpTime.ToString("yyyyMMdd"), true);
                                log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 清理过期备份..." + shareroot + tmpTime.ToString("yyyyMMdd"));
                            }
                        }
                        if (AppConfig.FTPBack)
                        {
                            ntpta.Common.FtpWeb ftp;
                            // The start directory is empty, so the path is FTPRoot/yyyyMMdd. Each
                            // date opens its own FTP session, and a missing folder is left alone.
                            ftp = new ntpta.Common.FtpWeb(AppConfig.FTPServer, "", AppConfig.FTPUser, AppConfig.FTPPassword);
                            ftp.DeleteDir(ftproot + "/" + tmpTime.ToString("yyyyMMdd"));
                        }
                    }
                    log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 清理过期备份结束");
                    Console.WriteLine("清理过期备份结束");
                }
                else if(backType=="2")
                {
                    log.WriteLine("=================" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "差异备份=================");
                    foreach (string database in AppConfig.DifferentialBackDatabases)
                    {
                        backdir =  backpath + database;
                        if (!Directory.Exists(localroot + backdir))//是否存在
                            Directory.CreateDirectory(localroot + backdir);//不存在的话创建
                        if (AppConfig.ShareBack)
                        {
                            if (!Directory.Exists(shareroot + backdir))//是否存在
                                Directory.CreateDirectory(shareroot + backdir);//不存在的话创建
                        }
                        backdir = backdir + Path.DirectorySeparatorChar;
                        // Differential names drop "_full_", giving db1_yyyyMMdd_HHmmss.rar.
                        bakFile = database + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
                        rarFile = database + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".rar";
                        Console.WriteLine("正在差异备份【" + database + "】");
                        log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 正在差异备份【" + database + "】");
                        // Same as the full backup plus DIFFERENTIAL, which records only the
                        // changes since that database's last full backup.
                        string sql = "BACKUP DATABASE @database TO DISK = @disk WITH INIT ,DIFFERENTIAL , NAME = @name;";
                        SqlParameter[] parameters = { new SqlParameter("@database", database), new SqlParameter("@disk", localroot + backdir + bakFile), new SqlParameter("@name", database + "差异备份") };
                        ntpta.Database.SqlHelper.ExecuteNonQuery(AppConfig.LocalDBConnString, System.Data.CommandType.Text, sql,600,parameters);

                        Console.WriteLine("正在压缩文件...");
                        ntpta.Common.WinRAR.RAR(bakFile, localroot + backdir, rarFile, AppConfig.WinRARPassword);
                        File.Delete(localroot + backdir + bakFile);
                        if (AppConfig.ShareBack)
                        {
                            Console.WriteLine("正在备份到共享服务器...");
                            File.Copy(localroot + backdir + rarFile, shareroot + backdir + rarFile,true);
                        }
                        if(AppConfig.FTPBack)
                            UploadFTP(localroot + backdir + rarFile, DateTime.Now.ToString("yyyyMMdd") + "/" + database + "/", Path.GetFileName(localroot + backdir + rarFile));
                        log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 完成差异备份【" + database + "】-> " + rarFile);
                        Console.WriteLine("已成功差异备份【" + database + "】-> " + rarFile);
                    }
                }
            }
            catch (Exception err)
            {
                // Because the try surrounds the loop, a failing database also ends the run for
                // every database after it.
                Console.WriteLine(err.Message + err.Source + err.TargetSite);
                log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "【错误】" + err.Message+"\r\n"+err.Source+"\r\n"+err.InnerException+"\r\n"+ err.StackTrace  + "");
                Console.Write("按任意键退出...");
                Console.ReadKey(true);
            }
            log.WriteLine("");
        }
        /// <summary>
        /// 本地、共享和FTP上不晚于tmpTime的备份日期
        /// </summary>
        static SortedSet<DateTime> ExpiredDays(DateTime tmpTime)
        {
            // Only names that parse exactly as yyyyMMdd count, and other folders are ignored. The
            // set merges a date found in several locations.
            List<string> dirs = new List<string>(Directory.GetDirectories(localroot));
            if (AppConfig.ShareBack)
                dirs.AddRange(Directory.GetDirectories(shareroot));
            if (AppConfig.FTPBack)
                dirs.AddRange(new ntpta.Common.FtpWeb(AppConfig.FTPServer, "", AppConfig.FTPUser, AppConfig.FTPPassword).GetDirs(ftproot));
            SortedSet<DateTime> days = new SortedSet<DateTime>();
            foreach (string dir in dirs)
            {
                DateTime day;
                // Example with DurationDays 7: the cutoff is now minus 7 days at the current time
                // of day, and folder dates parse as midnight. The folder from 7 days ago is
                // therefore included, and the one from 6 days ago is not.
                if (DateTime.TryParseExact(Path.GetFileName(dir), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out day) && day <= tmpTime)
                    days.Add(day);
            }
            return days;
        }
        static void UploadFTP(string filename, string ftppath, string ftpfilename)
        {
            ntpta.Common.FTP ftp = new ntpta.Common.FTP(AppConfig.FTPServer, AppConfig.FTPUser, AppConfig.FTPPassword);
            // Connect closes its own connection when it fails, so it stays outside the try whose
            // finally disconnects.
            ftp.Connect();
            try
            {
                // VerifyDir skips empty segments, so the trailing '/' of ftppath adds no extra
                // level.
                ftp.VerifyDir(AppConfig.FTPRoot + "/" + ftppath);

                ftp.OpenUpload(filename, AppConfig.FTPRoot + "/" + ftppath + "/" + ftpfilename);
                Console.Write("正在上传至FTP：");
                // The percentage is redrawn at this cursor position after every chunk.
                int left = Console.CursorLeft;
                int top = Console.CursorTop;
                // A zero-byte file returns 0 on the first call, so the division by FileSize below
                // never sees zero.
                while (ftp.DoUpload() > 0)
                {
                    // long arithmetic keeps large files from overflowing: 131072 of 262144 bytes
                    // gives 13107200 / 262144 = 50.
                    int percent = (int)(ftp.BytesTotal * 100 / ftp.FileSize);
                    Console.SetCursorPosition(left, top);
                    Console.Write(percent.ToString() + "%");
                }
            }
            finally
            {
                // Disconnect closes the data stream and reads the server's final reply, so a
                // failed transfer throws here and the success line is skipped.
                ftp.Disconnect();
            }
            Console.WriteLine("  上传FTP成功！");
        }
    }
}
