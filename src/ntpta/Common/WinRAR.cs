/*
 * Runs WinRAR.exe without a window, waits for it, and turns a nonzero exit code into an exception.
 */
using System;
using System.Diagnostics;

namespace ntpta.Common
{
    /// <summary>
    /// 调用WinRAR命令行压缩文件
    /// </summary>
    public class WinRAR
    {
        /// <summary>
        /// 在目录folder中把file压缩为带密码的archive
        /// </summary>
        public static void RAR(string file, string folder, string archive, string password)
        {
            Process p = new Process();
            p.StartInfo.FileName = "WinRAR.exe";
            // a adds to the archive, -ep stores the bare file name, -y answers yes to prompts and
            // -p sets the password; file and archive both resolve against folder.
            p.StartInfo.Arguments = "a -ep -ibck -y -p\"" + password + "\" \"" + archive + "\" \"" + file + "\"";
            p.StartInfo.WorkingDirectory = folder;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new Exception("WinRAR压缩失败，退出码" + p.ExitCode + "：" + folder + file);
        }
    }
}
