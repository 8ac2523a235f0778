using System.Collections.Generic;

using NSPdfSignCom;

namespace PdfSafeClientGui
{
    /// <summary>
    /// Each getter replaces the shared static testTaskList with a new empty list and returns it. A
    /// list returned earlier is therefore no longer the one the field holds.
    /// </summary>
    public class TestData
    {
        static List<Task> testTaskList;   // 测试列表
        // get the signature test data
        public static List<Task> GetSignData()
        {
            //new task
            testTaskList = new List<Task>();



            return testTaskList;
        }

        // get the Ol signature test data
        public static List<Task> GetOlSignData()
        {
            //new task
            testTaskList = new List<Task>();




            return testTaskList;
        }

        // get the encryption test data
        public static List<Task> GetEncryData()
        {
            //new task
            testTaskList = new List<Task>();



            return testTaskList;
        }

        // get the decryption test data
        public static List<Task> GetDecryData()
        {
            //new task
            testTaskList = new List<Task>();




            return testTaskList;
        }

        // get the tsa test data
        public static List<Task> GetTsaData()
        {
            //new task
            testTaskList = new List<Task>();




            return testTaskList;
        }

    }
}
