/*
 * Drives one FTP session over a raw TCP control connection. Connect logs in and switches to
 * binary; VerifyDir walks a remote path creating each level; then OpenUpload, repeated DoUpload
 * calls and Disconnect stream one local file through a passive-mode data connection. Every
 * exchange goes through Command, which sends a line and reads the possibly multi-line reply. Data
 * opens the passive connection before sending its command. The control client, its reader, the
 * data stream and the open file are shared fields, so one instance must see the calls in that
 * order.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ntpta.Common
{
    /// <summary>
    /// FTP客户端，在一个会话内上传文件
    /// </summary>
    public class FTP
    {
        private string server, user, password;
        private TcpClient control;
        private StreamReader reader;
        private Stream data;
        private FileStream file;
        private byte[] buffer = new byte[65536];
        /// <summary>
        /// 已上传字节数
        /// </summary>
        public long BytesTotal { get; private set; }
        /// <summary>
        /// 上传文件大小
        /// </summary>
        public long FileSize { get; private set; }
        /// <param name="server">服务器，可带端口（host:port）</param>
        public FTP(string server, string user, string password)
        {
            this.server = server;
            this.user = user;
            this.password = password;
        }
        /// <summary>
        /// 连接并登录
        /// </summary>
        public void Connect()
        {
            string[] host = server.Split(':');
            // A server of "host:port" splits into host and port; without a colon, port 21 is used.
            control = new TcpClient(host[0], host.Length > 1 ? int.Parse(host[1]) : 21);
            try
            {
                reader = new StreamReader(control.GetStream(), Encoding.UTF8);
                Command(null, "2");
                // USER may be accepted outright (2xx) or answered with a request for a password
                // (3xx); only the latter sends PASS.
                if (Command("USER " + user, "23")[0] == '3')
                    Command("PASS " + password, "2");
                Command("TYPE I", "2");
            }
            catch
            {
                control.Close();
                throw;
            }
        }
        /// <summary>
        /// 逐级创建路径中还不存在的目录
        /// </summary>
        public void VerifyDir(string path)
        {
            string dir = "";
            foreach (string part in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // For "a/b" this sends MKD a/ and then MKD a/b/; accepting 5xx as well as 2xx lets
                // levels that already exist pass without ending the walk.
                dir += part + "/";
                Command("MKD " + dir, "25");//已存在时服务器回复550
            }
        }
        /// <summary>
        /// 开始以二进制方式上传文件
        /// </summary>
        public void OpenUpload(string localFile, string remotePath)
        {
            file = File.OpenRead(localFile);
            FileSize = file.Length;
            BytesTotal = 0;
            try
            {
                // STOR must answer 1xx, and Command throws on any other first digit, so Data never
                // returns null here.
                data = Data("STOR " + remotePath, "1");
            }
            catch
            {
                file.Close();
                throw;
            }
        }
        /// <summary>
        /// 上传下一块，返回其字节数，上传完时返回0
        /// </summary>
        public long DoUpload()
        {
            int count = file.Read(buffer, 0, buffer.Length);
            // At end of file count is 0, so nothing is written and the 0 tells the caller's loop
            // to stop.
            data.Write(buffer, 0, count);
            BytesTotal += count;
            return count;
        }
        /// <summary>
        /// 结束上传并退出登录
        /// </summary>
        public void Disconnect()
        {
            if (data != null)
            {
                // Closing the data stream marks the end of the file. Only then does the server
                // send its final 2xx, which the next line reads.
                data.Close();
                file.Close();
                Command(null, "2");
            }
            Command("QUIT", "2");
            control.Close();
        }
        /// <summary>
        /// 发送命令（null只读回复），回复码首位不在ok中时抛出异常
        /// </summary>
        internal string Command(string cmd, string ok)
        {
            if (cmd != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r\n");
                control.GetStream().Write(bytes, 0, bytes.Length);
            }
            string first = reader.ReadLine(), reply = first;
            // A line like "230-..." opens a multi-line reply. Lines are read until one starts with
            // "230 ", and that last line is the one checked and returned.
            while (reply != null && first.Length > 3 && first[3] == '-' && !reply.StartsWith(first.Substring(0, 3) + " "))
                reply = reader.ReadLine();
            if (reply == null || ok.IndexOf(reply[0]) < 0)
                throw new IOException("FTP " + (cmd ?? "").Split(' ')[0] + "失败：" + reply);
            return reply;
        }
        /// <summary>
        /// 被动模式打开数据连接并发送命令，服务器回复5xx（且ok允许）时返回null
        /// </summary>
        internal Stream Data(string cmd, string ok)
        {
            string reply = Command("PASV", "2");
            string[] n = reply.Substring(reply.IndexOf('(') + 1).Split(')')[0].Split(',');
            // A reply ending "(h1,h2,h3,h4,19,137)" gives host h1.h2.h3.h4 and port 19*256+137 =
            // 5001.
            TcpClient client = new TcpClient(string.Join(".", n, 0, 4), int.Parse(n[4]) * 256 + int.Parse(n[5]));
            try
            {
                // A 5xx reply gets this far only when ok contains '5'; then the connection is
                // closed and null is returned.
                if (Command(cmd, ok)[0] != '5')
                    return client.GetStream();
            }
            catch
            {
                client.Close();
                throw;
            }
            client.Close();
            return null;
        }
    }
}
