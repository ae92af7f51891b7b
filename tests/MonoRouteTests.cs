using System.Diagnostics;
using System.IO;
using System.Linq;
using TalreTec.CodeEnchanter.Common;
using Xunit;

namespace TalreTec.CodeEnchanter.Tests
{
    /// <summary>
    /// The Mono UnityHost from the plug-in folder as a child process, started in stubs/VisualStudio
    /// with Mono's own MSBuild (Debian's mono-xbuild) on MONO_PATH, as the README starts it.
    /// </summary>
    public class MonoRouteTests
    {
        static string[] RunMono(params string[] args)
        {
            var root = TestSupport.RepoRoot();
            var start = new ProcessStartInfo("mono") { WorkingDirectory = Path.Combine(root, "stubs", "VisualStudio"), RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(root, "plugin", "UnityHost.exe"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["MONO_PATH"] = "/usr/lib/mono/xbuild/14.0/bin";
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l != "").ToArray();
        }

        [Fact]
        public void HelloRunsInTheProxysDomain()
        {
            Assert.Contains("Hello Enchanter hello", RunMono("hello"));
        }

        [Fact]
        public void InitListsTheEnchantersAndForwardsTheLogs()
        {
            var lines = RunMono("init", "../UnityProject/Game.sln", "../UnityProject/Assets/CodeEnchanter/");
            Assert.Contains(lines, l => l.StartsWith("{\"Enchanters\":[{\"Name\":\"Auto Input Manager\","));
            Assert.Contains(lines, l => l.EndsWith(": Getting enchanters"));
            Assert.Equal(CommonStrings.Terminate, lines.Last());
        }

        [Fact]
        public void ProxyMainAnswersInConsoleModeAndRefusesTwoArguments()
        {
            var lines = RunMono("main", CommonStrings.InitializeArgument, "", "../UnityProject/Assets/CodeEnchanter/");
            Assert.Contains(lines, l => l.StartsWith("{\"Enchanters\":[{\"Name\":\"Auto Input Manager\","));
            Assert.Equal(CommonStrings.Terminate, lines.Last());
            lines = RunMono("main", CommonStrings.InitializeArgument, "");
            Assert.Equal(new[] { CommonStrings.ErrorArgument, CommonStrings.Terminate }, lines.TakeLast(2));
        }

        [Fact]
        public void MSBuildHelperNamesAnExistingFolder()
        {
            Assert.True(Directory.Exists(RunMono("msbuild").Single()));
        }

        [Fact]
        public void SolEndsInTheWorkspaceError()
        {
            var lines = RunMono("sol", "../UnityProject/Game.sln", "../UnityProject/Assets/CodeEnchanter/");
            Assert.Equal(new[] { CommonStrings.ErrorGettingSolutionDetails, CommonStrings.Terminate }, lines.TakeLast(2));
        }
    }
}
