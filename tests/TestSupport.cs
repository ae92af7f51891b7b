using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TalreTec.CodeEnchanter.Common;

namespace TalreTec.CodeEnchanter.Tests
{
    static class TestSupport
    {
        public static readonly List<string> Logs = new List<string>();

        // Subscribed before any Executable.Program runs, as the host does, so no test's executable
        // forwards its logs over IOI.
        [ModuleInitializer]
        internal static void ListenToLogs()
        {
            ELogger.OnLogged += (level, message) => { lock (Logs) Logs.Add(message); };
        }

        /// <summary>A document as the host sends it, carrying the one enchanter with Count 0.</summary>
        public static MyDocument Document(string name, string folders, string projectName)
        {
            return new MyDocument { Name = name, Folders = folders, ProjectName = projectName, Enchanters = { new MyEnchanter { Name = "Auto Input Manager" } } };
        }

        public static string RepoRoot()
        {
            var directory = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "TalreTec.CodeEnchanter.sln")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }

        /// <summary>A fresh copy of stubs/UnityProject; returns its folder with a trailing slash.</summary>
        public static string CopySample()
        {
            var source = Path.Combine(RepoRoot(), "stubs", "UnityProject");
            var target = Path.Combine(Path.GetTempPath(), "CE_" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(source, file);
                if (relative.StartsWith("obj") || relative.StartsWith("bin"))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target, relative)));
                File.Copy(file, Path.Combine(target, relative));
            }
            return target + "/";
        }
    }
}
