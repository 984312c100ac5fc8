/*
 * Holds a static method that takes a database name; its body performs no work.
 */
namespace 数据备份
{
    public class BackupHelper
    {
        public static void MSSQL_Back_Full(string database)
        {
        }
    }
}
