/*
 * Lists or removes FTP directories; each public call opens its own FTP session and closes it in
 * finally. List parses an MLSD listing into lowercased facts plus a name. GetDirs keeps the
 * directory names. Delete recurses depth first: files, then subdirectories, then the directory
 * itself. A missing directory makes List return null, which both callers treat as nothing to do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ntpta.Common
{
    /// <summary>
    /// FTP目录操作
    /// </summary>
    public class FtpWeb
    {
        private string server, remotePath, user, password;
        /// <param name="remotePath">FTP上的起始目录，""为登录目录</param>
        public FtpWeb(string server, string remotePath, string user, string password)
        {
            this.server = server;
            this.remotePath = remotePath;
            this.user = user;
            this.password = password;
        }
        /// <summary>
        /// 删除目录及其中的目录和文件，目录不存在时不做处理
        /// </summary>
        public void DeleteDir(string path)
        {
            FTP ftp = new FTP(server, user, password);
            ftp.Connect();
            try
            {
                Delete(ftp, remotePath == "" ? path : remotePath + "/" + path);
            }
            finally
            {
                ftp.Disconnect();
            }
        }
        /// <summary>
        /// 列出目录中的子目录名，目录不存在时返回空列表
        /// </summary>
        public List<string> GetDirs(string path)
        {
            List<string> dirs = new List<string>();
            FTP ftp = new FTP(server, user, password);
            ftp.Connect();
            try
            {
                foreach (string[] entry in List(ftp, remotePath == "" ? path : remotePath + "/" + path) ?? new List<string[]>())
                    if (entry[0].Contains(";type=dir;"))
                        dirs.Add(entry[1]);
            }
            finally
            {
                ftp.Disconnect();
            }
            return dirs;
        }
        /// <summary>
        /// 以MLSD列出目录，每项为{";事实;"（小写）, 名称}，目录不存在时返回null
        /// </summary>
        private static List<string[]> List(FTP ftp, string path)
        {
            // "15" lets a 5xx answer, such as the one for a missing directory, return null instead
            // of throwing.
            Stream list = ftp.Data("MLSD " + path, "15");
            if (list == null)
                return null;
            List<string[]> entries = new List<string[]>();
            // A line "Type=dir;Size=0; db1" becomes {";type=dir;size=0;", "db1"}. The leading ';'
            // lets Contains(";type=dir;") find that fact in any position, while cdir and pdir
            // entries do not match.
            using (StreamReader reader = new StreamReader(list, Encoding.UTF8))
                for (string line; (line = reader.ReadLine()) != null; )
                    entries.Add(new string[] { ";" + line.Substring(0, line.IndexOf(' ')).ToLower(), line.Substring(line.IndexOf(' ') + 1) });
            // Reads the transfer-complete reply once the listing is drained.
            ftp.Command(null, "2");
            return entries;
        }
        private static void Delete(FTP ftp, string path)
        {
            // The whole listing is read before any DELE or RMD, so the control connection is free
            // for those commands.
            List<string[]> entries = List(ftp, path);
            if (entries == null)
                return;
            foreach (string[] entry in entries)
            {
                string name = path + "/" + entry[1];
                if (entry[0].Contains(";type=dir;"))
                    Delete(ftp, name);
                else if (entry[0].Contains(";type=file;"))
                    ftp.Command("DELE " + name, "2");
            }
            ftp.Command("RMD " + path, "2");
        }
    }
}
