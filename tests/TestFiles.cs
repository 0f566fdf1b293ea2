using System;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dalvavia.Tests
{
    /// <summary>
    /// Files that the tests hand to the library: the stand-in worker, a settings file and a folder
    /// for logs. The settings and Utils.LogDir are static, so tests run one at a time.
    /// </summary>
    static class TestFiles
    {
        public static readonly string Worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "worker.sh");

        public static void Settings(string elements)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Settings>" + elements + "</Settings>");
            Configuration.FileName = file;
        }

        public static string NewLogDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            return Utils.LogDir = dir;
        }
    }
}
