using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TalreTec.CodeEnchanter.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalreTec.CodeEnchanter.Tests
{
    public class ExecutableAppTests
    {
        [Fact]
        public void InitOnTheCommandLinePrintsTheEnchanterList()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "EnchanterOptions.txt", "{}");
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                ExecutableApp.Program.Main(new[] { "0|@_my@_|0|@_my@_|my_ce_init|@_my@_||@_my@_|" + folder });
            }
            finally
            {
                Console.SetOut(console);
            }
            var lines = output.ToString().TrimEnd().Split(Environment.NewLine);
            Assert.Contains("{\"Enchanters\":[{\"Name\":\"Auto Input Manager\",", output.ToString());
            Assert.Equal(CommonStrings.Terminate, lines[^1]);
        }

        [Fact]
        public void SolWithoutAnMSBuildAssemblyAnswersTheErrorInsteadOfOverflowingTheStack()
        {
            // The built executable, its dependency list dropped, so that Microsoft.Build.dll alone is missing.
            var built = Path.GetDirectoryName(typeof(ExecutableApp.Program).Assembly.Location);
            var app = Path.Combine(Path.GetTempPath(), "CE_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(app);
            foreach (var file in Directory.GetFiles(built).Where(f => !f.EndsWith(".deps.json") && Path.GetFileName(f) != "Microsoft.Build.dll"))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            var sample = TestSupport.CopySample();
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = app, RedirectStandardOutput = true };
            start.ArgumentList.Add("TalreTec.CodeEnchanter.ExecutableApp.dll");
            start.ArgumentList.Add(string.Join(CommonStrings.ArgumentSeperator, 0, 0, CommonStrings.SolutionArgument, sample + "Game.sln", sample + "Assets/CodeEnchanter/"));
            using var process = Process.Start(start);
            var lines = process.StandardOutput.ReadToEnd().TrimEnd().Split('\n');
            process.WaitForExit();
            Assert.Equal(new[] { CommonStrings.ErrorGettingSolutionDetails, CommonStrings.Terminate }, lines.TakeLast(2));
        }
    }
}
