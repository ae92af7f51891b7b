using System;
using System.IO;

namespace TalreTec.CodeEnchanter.ExecutableProxy
{
    public static class PrivateLogger
    {
        static StreamWriter writer = null;

        public static void Log(string log)
        {
            if (File.Exists(@"D:\MYCEPRIVATELOG.txt"))
            {
                DateTime lastWriteTime = File.GetLastWriteTime(@"D:\MYCEPRIVATELOG.txt");
                TimeSpan diff = DateTime.Now.Subtract(lastWriteTime);
                if (diff.TotalMinutes > 1)
                {
                    File.WriteAllText(@"D:\MYCEPRIVATELOG.txt", "");
                }

                File.AppendAllText(@"D:\MYCEPRIVATELOG.txt", "Proxy " + AppDomain.CurrentDomain.FriendlyName + " " + log + "\n");
            }
        }
    }
}
