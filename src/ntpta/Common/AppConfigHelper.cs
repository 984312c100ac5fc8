/*
 * Exposes the running program's appSettings and connectionStrings sections through instance
 * properties that hand back ConfigurationManager's collections directly; callers create one per
 * lookup.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace ntpta.Common
{
    /// <summary>
    /// 读取程序配置文件
    /// </summary>
    public class AppConfigHelper
    {
        public NameValueCollection AppSettings
        {
            get { return ConfigurationManager.AppSettings; }
        }
        public ConnectionStringSettingsCollection ConnectionStrings
        {
            get { return ConfigurationManager.ConnectionStrings; }
        }
    }
}
