/*
 * Connects the configured share with net use, passing the password and user, and returns what the
 * command printed.
 */
using System.Diagnostics;

namespace 数据备份
{
    class Login
    {
        public static string Connect()
        {

            string cmd = "use \"" + AppConfig.RemoteShare + "\" \"" + AppConfig.RemotePassword + "\" /user:\"" + AppConfig.RemoteUser + "\"";
            Process p = new Process();
            p.StartInfo.FileName = "net.exe";
            p.StartInfo.Arguments = cmd;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            p.Start();
            // With input closed, net cannot wait for typed answers. Output is read to the end
            // before waiting for exit, and the exit code is not read.
            p.StandardInput.Close();

            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            return output;
        }
    }
}
