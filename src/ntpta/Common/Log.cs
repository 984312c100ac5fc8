/*
 * Appends lines to a text file, opening it anew for each line so every write is on disk when
 * WriteLine returns; the constructor may empty the file first.
 */
using System;
using System.IO;

namespace ntpta.Common
{
    /// <summary>
    /// 文本日志
    /// </summary>
    public class Log
    {
        private string path;
        /// <param name="append">true-追加到原日志;false-清空原日志</param>
        public Log(string path, bool append)
        {
            this.path = path;
            if (!append)
                File.WriteAllText(path, "");
        }
        public void WriteLine(string line)
        {
            File.AppendAllText(path, line + Environment.NewLine);
        }
    }
}
