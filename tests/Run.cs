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

        // Starts a program of the build as a user does (mono EXE ARGS), from the folder of the given part, and waits
        // for it; for the parts whose assembly names collide.
        public static string Exe(string exe, params string[] args)
        {
            return ExeIn(null, exe, args);
        }

        // The same in a working folder, also its home (where Mono's Fonts folder is .fonts), with MONO_IOMAP=all as the
        // README starts it.
        public static string ExeIn(string workingDirectory, string exe, params string[] args)
        {
            return ExeInLanguage(null, workingDirectory, exe, args);
        }

        // The same on a machine whose language (LANG) is the given one, e.g. "de_DE.UTF-8".
        public static string ExeInLanguage(string language, string workingDirectory, string exe, params string[] args)
        {
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Run).Assembly.Location), "..", "..", "..", ".."));
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(root, exe) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory
            };
            if (workingDirectory != null)
            {
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                start.EnvironmentVariables["HOME"] = workingDirectory;
            }
            if (language != null)
                start.EnvironmentVariables["LANG"] = language;
            using (var process = System.Diagnostics.Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
