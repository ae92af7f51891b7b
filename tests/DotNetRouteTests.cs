using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TalreTec.CodeEnchanter.Common;
using Xunit;

namespace TalreTec.CodeEnchanter.Tests
{
    public class SampleCopy
    {
        public readonly string Folder = TestSupport.CopySample();
        public string Solution => Folder + "Game.sln";
        public string PluginFolder => Folder + "Assets/CodeEnchanter/";
    }

    /// <summary>The three commands through Main2 with two buffers, as the editor's host runs them.</summary>
    public class DotNetRouteTests : IClassFixture<SampleCopy>
    {
        readonly SampleCopy sample;

        public DotNetRouteTests(SampleCopy sample)
        {
            this.sample = sample;
        }

        static MyDocument Document(string name)
        {
            return TestSupport.Document(name, "Assets", "Assembly-CSharp");
        }

        [Fact]
        public void InitListsTheEnchanters()
        {
            var messages = UnityHost.Program.Run("init", "", sample.PluginFolder);
            var list = JsonConvert.DeserializeObject<MyEnchanterList>(messages.First(m => m.StartsWith("{")));
            Assert.Equal("Auto Input Manager", list.Enchanters.Single().Name);
            Assert.Equal(CommonStrings.Terminate, messages.Last());
        }

        [Fact]
        public void SolListsTheAssetsScriptsButNotThePluginFolder()
        {
            File.WriteAllText(sample.PluginFolder + "Plugin.cs", "public class Plugin { }");
            var messages = UnityHost.Program.Run("sol", sample.Solution, sample.PluginFolder);
            var solution = JsonConvert.DeserializeObject<MySolution>(messages.First(m => m.StartsWith("{")));
            var project = solution.Projects.Single();
            Assert.Equal("Assembly-CSharp", project.Name);
            var assets = project.Documents.Where(d => d.Folders == "Assets").Select(d => d.Name).OrderBy(n => n);
            Assert.Equal(new[] { "Menu.cs", "Player.cs" }, assets);
            Assert.DoesNotContain(project.Documents, d => d.Name == "Plugin.cs");
            Assert.Equal(4, messages.Count(m => m == CommonStrings.ProgressGettingsolutionDetails));
            Assert.Equal(CommonStrings.Terminate, messages.Last());
        }

        [Fact]
        public void EnchRewritesTheScriptsAndGoesOnAfterADocumentThatIsNotJson()
        {
            var answers = new Queue<string>(new[] { "not json", JsonConvert.SerializeObject(Document("Player.cs")), JsonConvert.SerializeObject(Document("Menu.cs")), CommonStrings.EndEnchantString });
            var messages = UnityHost.Program.Run("ench", sample.Solution, sample.PluginFolder, answers.Dequeue);

            Assert.Contains(CommonStrings.ErrorDeserializingDocument, messages);
            var documents = messages.Where(m => m.StartsWith("{")).Select(JsonConvert.DeserializeObject<MyDocument>).ToList();
            Assert.Equal(6, documents.Single(d => d.Name == "Player.cs").Enchanters.Single().Count);
            Assert.Equal(0, documents.Single(d => d.Name == "Menu.cs").Enchanters.Single().Count);
            var player = File.ReadAllText(sample.Folder + "Assets/Player.cs");
            Assert.Contains("if (Input.GetButton(\"Jump\"))\n            jumps++;\n        if (Input.GetButtonDown(\"Fire1\"))", player);
            Assert.Contains("Input.GetButtonUp(\"Jump\")", player);
            Assert.DoesNotContain("||", player);
            Assert.DoesNotContain("GetKey", player);
            Assert.Contains("Input.GetKeyDown(KeyCode.Escape)", File.ReadAllText(sample.Folder + "Assets/Menu.cs"));
            Assert.Equal(CommonStrings.Terminate, messages.Last());
        }

        [Fact]
        public void AnUnknownCommandIsRefused()
        {
            var messages = UnityHost.Program.Run("unknown", sample.Solution, sample.PluginFolder);
            Assert.Equal(new[] { CommonStrings.ErrorArgument2, CommonStrings.Terminate }, messages.Where(m => m != "").ToArray());
        }
    }

    /// <summary>Error paths that need a sample changed on its own.</summary>
    public class DotNetRouteErrorTests
    {
        [Fact]
        public void EnchWithoutInputManagerAssetCannotCreateTheManager()
        {
            var folder = TestSupport.CopySample();
            File.Delete(folder + "ProjectSettings/InputManager.asset");
            var messages = UnityHost.Program.Run("ench", folder + "Game.sln", folder + "Assets/CodeEnchanter/", () => CommonStrings.EndEnchantString);
            Assert.Contains(CommonStrings.ErrorCreatingManager, messages);
            Assert.Equal(CommonStrings.Terminate, messages.Last());
        }

        [Fact]
        public void SolOfAScriptThatDoesNotCompileAnswersCompileError()
        {
            var folder = TestSupport.CopySample();
            File.WriteAllText(folder + "Assets/Broken.cs", "public class Broken { int x = ; }");
            var messages = UnityHost.Program.Run("sol", folder + "Game.sln", folder + "Assets/CodeEnchanter/");
            Assert.DoesNotContain(messages, m => m.StartsWith("{"));
            Assert.Equal(new[] { CommonStrings.ErrorCompileFail, CommonStrings.Terminate }, messages.TakeLast(2));
        }
    }
}
