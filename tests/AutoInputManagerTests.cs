using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using TalreTec.AutoInputManager;
using TalreTec.CodeEnchanter.Common;
using TalreTec.CodeEnchanter.Core;
using Xunit;

namespace TalreTec.CodeEnchanter.Tests
{
    public class AutoInputManagerTests
    {
        static readonly string Root = TestSupport.RepoRoot();
        static readonly string InputManagerYaml = File.ReadAllText(Path.Combine(Root, "stubs/UnityProject/ProjectSettings/InputManager.asset"));
        static readonly string UnityEngineSource = File.ReadAllText(Path.Combine(Root, "stubs/UnityEngine/UnityEngine.cs"));

        const string Script = @"using UnityEngine;

public class Player : MonoBehaviour
{
    const string jumpKey = ""space"";
    const KeyCode fire = KeyCode.LeftControl;
    bool a, b, c, d, e, f;

    void Update()
    {
        a = Input.GetKey(KeyCode.Space);
        b = Input.GetKeyDown(""left ctrl"");
        c = Input.GetKeyUp(jumpKey);
        d = Input.GetKeyDown(fire);
        e = Input.GetKey(KeyCode.Space) || Input.GetKey(""space"");
        f = Input.GetKey(KeyCode.Escape);
    }
}

namespace Game
{
    static class Input
    {
        public static bool GetKey(string name) { return false; }
    }

    class Menu
    {
        bool g = Input.GetKey(""space"");
    }
}
";

        /// <summary>An AdhocWorkspace over temp files: the script and the UnityEngine source.</summary>
        static (Enchanter enchanter, string scriptPath) CreateEnchanter(string unityEngineSource)
        {
            var folder = Path.Combine(Path.GetTempPath(), "CE_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var workspace = new AdhocWorkspace();
            var project = workspace.AddProject(ProjectInfo.Create(ProjectId.CreateNewId(), VersionStamp.Create(), "Game", "Game", LanguageNames.CSharp,
                filePath: Path.Combine(folder, "Game.csproj"), compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
                metadataReferences: new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) }));
            foreach (var (name, text) in new[] { ("Player.cs", Script), ("UnityEngine.cs", unityEngineSource) })
            {
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, text);
                workspace.AddDocument(DocumentInfo.Create(DocumentId.CreateNewId(project.Id), name, filePath: path,
                    loader: TextLoader.From(TextAndVersion.Create(SourceText.From(text), VersionStamp.Create(), path))));
            }
            return (new Enchanter(workspace, new UnityInputManager(null, null, InputManagerYaml)), Path.Combine(folder, "Player.cs"));
        }

        static MyDocument Document(string name = "Player.cs", string projectName = "Game")
        {
            return TestSupport.Document(name, "", projectName);
        }

        [Fact]
        public void KeycodeToConventionalWritesUnityButtonNames()
        {
            Assert.Equal("1", UnityInputManager.KeycodeToConventional("Alpha1"));
            Assert.Equal("up", UnityInputManager.KeycodeToConventional("UpArrow"));
            Assert.Equal("[5]", UnityInputManager.KeycodeToConventional("Keypad5"));
            Assert.Equal("left ctrl", UnityInputManager.KeycodeToConventional("LeftControl"));
            Assert.Equal("f12", UnityInputManager.KeycodeToConventional("F12"));
            Assert.Equal("right cmd", UnityInputManager.KeycodeToConventional("RightCommand"));
        }

        [Fact]
        public void GetVirtualButtonWithNameFindsAnyOfTheAxisButtonsIgnoringCase()
        {
            IUnityInputManager manager = new UnityInputManager(null, null, InputManagerYaml);
            Assert.Equal("Horizontal", manager.GetVirtualButtonWithName("RIGHT"));
            Assert.Equal("Horizontal", manager.GetVirtualButtonWithName("left"));
            Assert.Equal("Horizontal", manager.GetVirtualButtonWithName("d"));
            Assert.Equal("Horizontal", manager.GetVirtualButtonWithName("a"));
            Assert.Equal("Fire1", manager.GetVirtualButtonWithName("Left Ctrl"));
            Assert.Null(manager.GetVirtualButtonWithName("escape"));
        }

        [Fact]
        public void EnchantRewritesKeysToVirtualButtonsAndCountsThem()
        {
            var (enchanter, scriptPath) = CreateEnchanter(UnityEngineSource);
            var document = Document();
            enchanter.Enchant(document);

            var expected = Script
                .Replace("a = Input.GetKey(KeyCode.Space);", "a = Input.GetButton(\"Jump\");")
                .Replace("b = Input.GetKeyDown(\"left ctrl\");", "b = Input.GetButtonDown(\"Fire1\");")
                .Replace("c = Input.GetKeyUp(jumpKey);", "c = Input.GetButtonUp(\"Jump\");")
                .Replace("d = Input.GetKeyDown(fire);", "d = Input.GetButtonDown(\"Fire1\");")
                .Replace("e = Input.GetKey(KeyCode.Space) || Input.GetKey(\"space\");", "e = Input.GetButton(\"Jump\");");
            Assert.Equal(expected, File.ReadAllText(scriptPath));
            Assert.Equal(6, document.Enchanters.Single().Count);
        }

        [Fact]
        public void EnchantRollsBackAPassThatBreaksTheBuild()
        {
            var (enchanter, scriptPath) = CreateEnchanter(UnityEngineSource.Replace("public static bool GetButtonUp(string buttonName) { return false; }", ""));
            var document = Document();
            enchanter.Enchant(document);

            Assert.Equal(Script, File.ReadAllText(scriptPath));
            Assert.Equal(0, document.Enchanters.Single().Count);
        }

        [Fact]
        public void EnchantOfAProjectOrDocumentItCannotFindLogsAndChangesNothing()
        {
            var (enchanter, scriptPath) = CreateEnchanter(UnityEngineSource);
            enchanter.Enchant(Document(projectName: "Nowhere"));
            enchanter.Enchant(Document(name: "Nowhere.cs"));

            Assert.Contains("Couldn't find project Nowhere for document Player.cs", TestSupport.Logs);
            Assert.Contains("Couldn't find document (1) Nowhere.cs", TestSupport.Logs);
            Assert.Equal(Script, File.ReadAllText(scriptPath));
        }
    }
}
