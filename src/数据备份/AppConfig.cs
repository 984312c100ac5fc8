/*
 * Reads each backup setting from the program's configuration on every access, converting flags,
 * lists and day counts as it goes. Nothing is cached, so an edited config is seen on the next
 * read. A key absent from appSettings yields null, which the ToString call turns into a
 * NullReferenceException.
 */
using System;
using ntpta.Common;

namespace 数据备份
{
    public class AppConfig
    {
        public static bool ShareBack
        {
            get
            {
                // "y" or "Y" enables share copying; any other value, including an empty one,
                // disables it.
                if (new AppConfigHelper().AppSettings["ShareBack"].ToString().ToUpper() == "Y")
                    return true;
                else
                    return false;
            }
        }
        public static bool FTPBack
        {
            get
            {
                // Same Y/N rule as ShareBack, applied to FTP upload.
                if (new AppConfigHelper().AppSettings["FTPBack"].ToString().ToUpper() == "Y")
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// WinRAR密码
        /// </summary>
        public static string WinRARPassword
        {
            get
            {
                return new AppConfigHelper().AppSettings["WinRARPassword"].ToString();
            }
        }
        /// <summary>
        /// 备份本地路径
        /// </summary>
        public static string LocalBackPath
        {
            get
            {
                // Program appends a directory separator and a yyyyMMdd folder to this path.
                return new AppConfigHelper().AppSettings["LocalPath"].ToString();
            }
        }
        /// <summary>
        /// 备份文件保存天数
        /// </summary>
        public static int DurationDays
        {
            get
            {
                // Must be a whole number; text such as "7d" throws FormatException. Program
                // deletes date folders dated at or before now minus this many days.
                return Convert.ToInt32(new AppConfigHelper().AppSettings["DurationDays"].ToString());
            }
        }
        /// <summary>
        /// 本地数据库连接串
        /// </summary>
        public static string LocalDBConnString
        {
            get
            {
                // ConnectionStringSettings.ToString gives the connection string of the entry named
                // sqldb; a missing entry throws here.
                return new AppConfigHelper().ConnectionStrings["sqldb"].ToString();
            }
        }
        /// <summary>
        /// 是否压缩数据库
        /// </summary>
        public static bool AutoShrinkDatabase
        {
            get
            {
                return new AppConfigHelper().AppSettings["AutoShrinkDatabase"].ToString().ToUpper() == "Y" ? true : false;
            }
        }
        /// <summary>
        /// 完全备份的数据库列表
        /// </summary>
        public static string[] FullBackDatabases
        {
            get
            {
                string dbs = new AppConfigHelper().AppSettings["FullBackDatabase"].ToString();
                // "db1|db2" gives {"db1", "db2"}; an empty value gives one empty name, which
                // Program still tries to back up.
                return dbs.Split('|');
            }
        }
        /// <summary>
        /// 差异备份的数据库列表
        /// </summary>
        public static string[] DifferentialBackDatabases
        {
            get
            {
                string dbs = new AppConfigHelper().AppSettings["DifferentialBackDatabase"].ToString();
                // Same '|' format as FullBackDatabase.
                return dbs.Split('|');
            }
        }
        /// <summary>
        /// 共享服务器路径
        /// </summary>
        public static string RemoteShare
        {
            get
            {
                // Program joins this directly with RemoteDBPath, adding no separator between them,
                // and Login uses it as the net use target.
                return new AppConfigHelper().AppSettings["RemoteShare"].ToString();
            }
        }
        /// <summary>
        /// 共享服务器用户名
        /// </summary>
        public static string RemoteUser
        {
            get
            {
                return new AppConfigHelper().AppSettings["RemoteUser"].ToString();
            }
        }
        /// <summary>
        /// 共享服务器密码
        /// </summary>
        public static string RemotePassword
        {
            get
            {
                return new AppConfigHelper().AppSettings["RemotePassword"].ToString();
            }
        }
        /// <summary>
        /// 共享服务器DB保存目录
        /// </summary>
        public static string RemoteDBPath
        {
            get
            {
                // Appended to RemoteShare as it stands, so one of the two must supply the
                // separator between them.
                return new AppConfigHelper().AppSettings["RemoteDBPath"].ToString();
            }
        }
        /// <summary>
        /// FTP服务器IP
        /// </summary>
        public static string FTPServer
        {
            get
            {
                // Either a host or host:port, as FTP.Connect splits it.
                return new AppConfigHelper().AppSettings["FTPServer"].ToString();
            }
        }
        /// <summary>
        /// FTP服务器用户名
        /// </summary>
        public static string FTPUser
        {
            get
            {
                return new AppConfigHelper().AppSettings["FTPUser"].ToString();
            }
        }
        /// <summary>
        /// FTP服务器密码
        /// </summary>
        public static string FTPPassword
        {
            get
            {
                return new AppConfigHelper().AppSettings["FTPPassword"].ToString();
            }
        }
        /// <summary>
        /// FTP服务器根目录
        /// </summary>
        public static string FTPRoot
        {
            get
            {
                // FTP paths are built as this value, then '/', then a yyyyMMdd folder.
                return new AppConfigHelper().AppSettings["FTPRoot"].ToString();
            }
        }
    }
}
