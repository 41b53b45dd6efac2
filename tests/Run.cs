using System;
using System.IO;
using System.Reflection;

namespace Program.Tests
{
    static class Run
    {
        // Calls a program's Main with a command line, as starting the exe does.
        public static void Main(Type program, params string[] args)
        {
            program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
