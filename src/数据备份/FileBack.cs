/*
 * Holds an instance method that takes source and destination paths; its body is empty.
 */
namespace 数据备份
{
    public class FileBack
    {
        public void CopyToShare(string surFile, string desFile)
        {

        }
    }
}
