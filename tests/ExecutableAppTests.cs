using System;
using System.IO;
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
    }
}
