/*
 * Lists a solution's projects and C# files, runs rewriting passes on one chosen file and writes
 * the result back. GetSolutionDetails walks every project, optionally emitting each one first, and
 * builds the MySolution tree that a caller later hands back as MyDocument. Enchant resolves that
 * MyDocument to a Roslyn Document by project name, file name and relative folder. It then runs
 * each selected IEnchanter over the syntax root and commits each new root to the shared Workspace.
 * When post-compiling is on, a pass that breaks the build is reverted. The private static members
 * build a single-file workspace or compilation from the embedded sample source.
 */
using TalreTec.CodeEnchanter.Common;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalreTec.CodeEnchanter.Core
{
    public class Enchanter
    {
        /// <summary>
        /// Shared with the enchanters created in Enchant; every applied change replaces its
        /// CurrentSolution, so snapshots taken earlier go stale.
        /// </summary>
        private Workspace workspace;
        private IManager manager;
        private Solution solution { get { return workspace.CurrentSolution; } }

        /// <summary>
        /// True when the type "Mono.Runtime" can be resolved in the running process.
        /// </summary>
        private static Lazy<bool> _isMonoRuntime => new Lazy<bool>(() => Type.GetType("Mono.Runtime") != null);
        public static bool IsMonoRuntime => _isMonoRuntime.Value;

        public Enchanter(Workspace workspace, IManager manager)
        {
            this.workspace = workspace;
            this.manager = manager;
        }

        /// <summary>
        /// Builds enchanters with null workspace and manager only to read their Name and Tooltip,
        /// so the list matches the set that Enchant runs.
        /// </summary>
        public static MyEnchanterList GetEnchanters()
        {
            MyEnchanterList list = new MyEnchanterList();
            IEnchanter[] enchanters = { new AutoInputManager(null, null) };
            foreach (IEnchanter enchanter in enchanters)
            {
                list.Enchanters.Add(new MyEnchanter() { Name = enchanter.Name, Tooltip = enchanter.Tooltip });
            }
            return list;
        }

        /// <summary>
        /// Strips the first directory's length from the second directory and drops one leading
        /// separator. For "C:\src\App.sln" and "C:\src\Lib\Sub\Lib.csproj" the result is
        /// "C:\src\Lib\Sub" minus "C:\src", which gives "Lib\Sub". The characters are not compared,
        /// so the result is meaningful only when the second path lies under the first; a shorter
        /// path yields "".
        /// </summary>
        internal static string GetFoldersOfProject(string solutionPath, string projectPath)
        {
            string prefix = Path.GetDirectoryName(solutionPath);
            string path = Path.GetDirectoryName(projectPath);
            var s = path.Length >= prefix.Length ? path.Substring(prefix.Length) : "";
            if (s.StartsWith("/") || s.StartsWith("\\")) s = s.Substring(1);
            return s;
        }

        /// <summary>
        /// Returns null with error "my_ce_err_comp" as soon as one project fails to build, and the
        /// projects after it are not listed. onProgress fires four times per project with
        /// pre-compiling on and twice with it off, so callers can size a progress bar from the
        /// project count.
        /// </summary>
        public static MySolution GetSolutionDetails(Workspace workspace, string solutionPath, string enchanterPath, out string error, Action onProgress)
        {
            var solution = new MySolution() { path = solutionPath };
            foreach (Project project in workspace.CurrentSolution.Projects)
            {
                if (EnchanterOptions.IsPreCompiling)
                {
                    bool success = false;
                    // Emitting into a throwaway MemoryStream checks that the project builds
                    // without writing any output; an exception here also counts as failure.
                    using (var stream = new MemoryStream())
                        try
                        {
                            var compilation = project.GetCompilationAsync().Result;
                            onProgress.Invoke();
                            var result = compilation.Emit(stream);

                            if (result.Success) success = true;

                            onProgress.Invoke();

                            if (!success)
                            {
                                ELogger.Log(ELogger.Level.WARNING, "Listing compile errors");
                                foreach (var item in result.Diagnostics)
                                {
                                    ELogger.Log(ELogger.Level.WARNING, item.ToString());
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            ELogger.Log(ELogger.Level.ERROR, "Exception on precompilation");
                            ELogger.Log(ELogger.Level.ERROR, exc.ToString());
                        }
                    if (!success)
                    {
                        error = "my_ce_err_comp";
                        return null;
                    }
                }

                var p = new MyProject() { Name = project.Name, Id = project.Id.Id.ToString(), Folders = GetFoldersOfProject(solutionPath, project.FilePath) };
                solution.Projects.Add(p);
                onProgress.Invoke();

                // Files under the enchanter's own folder are left out by a plain string-prefix
                // test, and only ".cs" documents are listed.
                var fullPath = Path.GetFullPath(enchanterPath);
                foreach (Document document in project.Documents)
                {
                    var docFullPath = Path.GetFullPath(document.FilePath);
                    if (!docFullPath.StartsWith(fullPath) && document.Name.EndsWith(".cs"))
                    {
                        // Folders is relative to the project file's directory; Enchant recomputes
                        // it the same way to tell apart documents that share a name.
                        var d = new MyDocument() { Name = document.Name, Folders = GetFoldersOfProject(project.FilePath, docFullPath), ProjectName = project.Name };
                        p.Documents.Add(d);
                    }
                }
                onProgress.Invoke();
            }
            error = null;
            return solution;
        }

        public string EnchantForDemo(Document document, out Solution solutionOut)
        {
            throw new Exception("this is for blazor");
        }

        /// <summary>
        /// Failures to resolve the document are logged and end the call without throwing.
        /// </summary>
        public void Enchant(MyDocument myDocument)
        {
            ELogger.Log(ELogger.Level.INFO, "Processing document " + myDocument?.Name);
            // The first project with a matching name is used, so duplicate project names resolve
            // to whichever the solution enumerates first.
            Project project = this.solution.Projects.FirstOrDefault(p => p.Name == myDocument.ProjectName);
            if (project == null)
            {
                ELogger.Log(ELogger.Level.ERROR, "Couldn't find project " + myDocument.ProjectName + " for document " + myDocument.Name);
                return;
            }
            var documents = project.Documents.Where(d => d.Name == myDocument.Name);
            Document document;
            if (!documents.Any())
            {
                ELogger.Log(ELogger.Level.ERROR, "Couldn't find document (1) " + myDocument.Name);
                return;
            }
            else if (documents.Count() == 1)
            {
                document = documents.First();
            }
            else
            {
                // The name alone is ambiguous, so candidates are narrowed by their folder relative
                // to the project. If none or several still match, nothing is changed.
                documents = documents.Where(d => myDocument.Folders == GetFoldersOfProject(project.FilePath, Path.GetFullPath(d.FilePath)));
                if (!documents.Any())
                {
                    ELogger.Log(ELogger.Level.ERROR, "Couldn't find document (2) " + myDocument.Name);
                    return;
                }
                else if (documents.Count() == 1)
                {
                    document = documents.First();
                }
                else
                {
                    ELogger.Log(ELogger.Level.ERROR, "Couldn't find document (3) " + myDocument.Name);
                    return;
                }
            }

            var root = document.GetSyntaxRootAsync().Result;

            // Commits the current root to the workspace unless it is the same node instance as the
            // one passed in. The Visit results count as unchanged only by reference.
            void ApplyRoot(SyntaxNode previousRoot)
            {
                if (root == previousRoot) return;
                // PreserveValue keeps the given root as is, so the later reference comparisons
                // work against the exact tree the enchanter produced.
                var solution = this.workspace.CurrentSolution.WithDocumentSyntaxRoot(document.Id, root, PreservationMode.PreserveValue);
                if (!this.workspace.TryApplyChanges(solution)) ELogger.Log(ELogger.Level.ERROR, "TryApplyChanges failed (1)");
                // Roslyn snapshots are immutable, so the document, project and root are re-read
                // from the new solution. Post-compilation then sees the change, and the next
                // enchanter visits the committed tree.
                document = this.solution.GetDocument(document.Id);
                project = document.Project;
                root = document.GetSyntaxRootAsync().Result;
                // An AdhocWorkspace keeps applied changes only in memory, so its text is written
                // to the document's file by hand.
                if (this.workspace is AdhocWorkspace)
                {
                    var text = root.GetText();
                    using (StreamWriter writer = new StreamWriter(document.FilePath))
                    {
                        text.Write(writer);
                    }
                }
            }

            List<IEnchanter> enchanters = new List<IEnchanter>() {
                new AutoInputManager(this.workspace, this.manager),
            };
            foreach (var enchanter in enchanters)
            {
                // An enchanter runs only when the MyDocument carries an entry of the same name,
                // and that entry receives its count.
                var myEnchanter = myDocument.Enchanters.FirstOrDefault(e => e.Name == enchanter.Name);
                if (myEnchanter != null)
                {
                    ELogger.Log(ELogger.Level.INFO, "Starting enchantment " + myEnchanter.Name + " on " + myDocument.Name);
                    enchanter.EnchantmentCount = 0;
                    var previousRoot = root;
                    SyntaxNode newRoot = null;
                    // If Visit throws, newRoot stays null and the document and count are left
                    // untouched.
                    try
                    {
                        // Set before Visit so the enchanter knows which document the root belongs
                        // to.
                        enchanter.DocumentId = document.Id;
                        newRoot = enchanter.Visit(root);
                    }
                    catch (Exception exc)
                    {
                        ELogger.Log(ELogger.Level.WARNING, "Failed enchantment " + myEnchanter.Name + " on " + myDocument.Name);
                        ELogger.Log(ELogger.Level.WARNING, exc.ToString());
                    }
                    if (newRoot != null)
                    {
                        root = newRoot;
                        ApplyRoot(previousRoot);
                        myEnchanter.Count = enchanter.EnchantmentCount;

                        if (EnchanterOptions.IsPostCompiling)
                        {
                            bool success = false;
                            using (var stream = new MemoryStream())
                                try
                                {
                                    // Uses the project refreshed by ApplyRoot, so this build
                                    // includes the rewritten file.
                                    var result = project.GetCompilationAsync().Result.Emit(stream);
                                    if (result.Success) success = true;
                                    if (!success)
                                    {
                                        ELogger.Log(ELogger.Level.ERROR, "Listing post compile errors");

                                        foreach (var item in result.Diagnostics)
                                        {
                                            ELogger.Log(ELogger.Level.ERROR, item.ToString());
                                        }

                                    }
                                }
                                catch (Exception exc)
                                {
                                    ELogger.Log(ELogger.Level.ERROR, "Exception on postcompilation");
                                    ELogger.Log(ELogger.Level.ERROR, exc.ToString());
                                }
                            // Rolling back reapplies the root captured before the pass and passes
                            // newRoot as the comparison. Because ApplyRoot had replaced root with
                            // a freshly read node, the two roots differ and the change is written.
                            // The reported count is then zero.
                            if (!success)
                            {
                                ELogger.Log(ELogger.Level.INFO, "Rolling back");
                                root = previousRoot;
                                ApplyRoot(newRoot);
                                myEnchanter.Count = 0;
                            }
                        }

                        ELogger.Log(ELogger.Level.INFO, "(" + myEnchanter.Count + ") Finished enchantment " + myEnchanter.Name + " on " + myDocument.Name);
                    }
                }
            }
        }

        // source to test
        private static string source = @"using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
 
namespace UnityEngine
{
    class Program
    {
        //List<int> list;
        int[] list = new int[5];

        ~Program()
        {
        } int x;

        void Update()
        {
            //;
            ;
            /*eee
            4545
            */
        }


        void Start()
        {
            int i3;
        }

        static void Main()
        {
            //foreach(var item in list);
            int i,i1;
            var i2=""o"";

            //foreach(var item in this/*AAA*/.list.GetRange(9,1))
            //int zzz;
            foreach (int item in list)
                var zzz = item;
            foreach (var item in list)
            {
                var z = item;
            }
        }
    }
}";
        /// <summary>
        /// Loads the embedded sample into an in-memory workspace and prints it.
        /// </summary>
        private static void Main()
        {
            MainWithWorkspace();
        }

        private static void MainWithWorkspace()
        {
            // The workspace holds exactly one project with one document, so First picks the sample
            // file.
            Workspace workspace = CreateAdhocWorkspace(source);
            Document newDocument = workspace.CurrentSolution.Projects.First().Documents.First();
            // Requesting the semantic model forces binding of the sample.
            var model = newDocument.GetSemanticModelAsync().Result;
            SyntaxTree newTree = newDocument.GetSyntaxTreeAsync().Result;
            SyntaxNode root = newTree.GetRoot();

            // Print.
            Console.WriteLine(root.ToFullString());

            Console.WriteLine(root.ToFullString());
            Console.ReadLine();
        }

        /// <summary>
        /// Creates one C# project named "NewProject" holding the given text as "NewFile.cs"; no
        /// metadata references are added.
        /// </summary>
        private static Workspace CreateAdhocWorkspace(string source)
        {
            var workspace = new AdhocWorkspace();

            string projectName = $"NewProject";
            var projectId = ProjectId.CreateNewId();
            var versionStamp = VersionStamp.Create();
            var projectInfo = ProjectInfo.Create(projectId, versionStamp, projectName, projectName, LanguageNames.CSharp);

            // Add new project to workspace.
            var project = workspace.AddProject(projectInfo);

            // Add source code as new document to project.
            var sourceText = Microsoft.CodeAnalysis.Text.SourceText.From(source);
            var newDocument = workspace.AddDocument(project.Id, "NewFile.cs", sourceText);

            foreach (var p in workspace.CurrentSolution.Projects)
            {
                foreach (var f in p.Documents)
                {
                }
            }

            return workspace;
        }

        /// <summary>
        /// Groups the workspace with the document, root and model taken from one snapshot, so they
        /// can be refreshed together.
        /// </summary>
        private struct WorkspaceState
        {
            public Workspace workspace;
            public Document newDocument;
            public SyntaxNode root;
            public SemanticModel model;
        }

        /// <summary>
        /// Pushes a.root into the workspace and then reloads the document, model and root from the
        /// resulting solution. Afterwards all fields in a refer to the same snapshot, and nodes
        /// from the old root must not be reused.
        /// </summary>
        private static void ApplyWorkspaceChanges(ref WorkspaceState a)
        {
            var solution = a.workspace.CurrentSolution.WithDocumentSyntaxRoot(a.newDocument.Id, a.root, PreservationMode.PreserveValue);
            if (!a.workspace.TryApplyChanges(solution)) ELogger.Log(ELogger.Level.ERROR, "TryApplyChanges failed (3)");
            solution = a.workspace.CurrentSolution;
            a.newDocument = solution.GetDocument(a.newDocument.Id);
            a.model = a.newDocument.GetSemanticModelAsync().Result;
            a.root = a.newDocument.GetSyntaxTreeAsync().Result.GetRoot();
        }

        /// <summary>
        /// Same demonstration without a workspace: a bare compilation of the parsed sample.
        /// </summary>
        internal static void MainWithoutWorkspace()
        {
            var tree = CSharpSyntaxTree.ParseText(source);
            // Referencing the assembly that defines object gives the compilation the core types.
            var dllPath = typeof(object).Assembly.Location;
            var Mscorlib = MetadataReference.CreateFromFile(dllPath);
            var compilation = CSharpCompilation.Create("MyCompilation", syntaxTrees: new[] { tree }, references: new[] { Mscorlib });

            var model = compilation.GetSemanticModel(tree, ignoreAccessibility: false);
            SyntaxNode root = tree.GetRoot();
            Console.WriteLine(root.ToFullString());

            Console.WriteLine(root.ToFullString());
            Console.ReadLine();
        }

        /// <summary>
        /// Holds a compilation with its root, core reference and model so they can be rebuilt
        /// together.
        /// </summary>
        private struct CompilationState
        {
            public CSharpCompilation compilation;
            public SyntaxNode root;
            public PortableExecutableReference Mscorlib;
            public SemanticModel model;
        }

        /// <summary>
        /// Builds a new compilation from the tree that owns a.root, reusing the stored core
        /// reference. A model taken from the old compilation does not describe a root that has
        /// since been rewritten, so a.model is replaced here.
        /// </summary>
        private static void Recompile(ref CompilationState a)
        {
            a.compilation = CSharpCompilation.Create("MyCompilation", syntaxTrees: new[] { a.root.SyntaxTree }, references: new[] { a.Mscorlib });
            a.model = a.compilation.GetSemanticModel(a.root.SyntaxTree, ignoreAccessibility: false);
        }
    }
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// The same instance, including both null, counts as equal, and a single null does not.
        /// Elements are compared pairwise with the given comparer, stopping at the first mismatch.
        /// </summary>
        internal static bool SequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, bool> comparer)
        {
            if (first == second) return true;
            if (first == null || second == null) return false;

            using (var enumerator1 = first.GetEnumerator())
            using (var enumerator2 = second.GetEnumerator())
            {
                while (enumerator1.MoveNext())
                {
                    // A shorter second sequence fails here. For [1,2] against [1], the second
                    // MoveNext on the second enumerator returns false.
                    if (!enumerator2.MoveNext() || !comparer(enumerator1.Current, enumerator2.Current))
                        return false;
                }
                // A longer second sequence fails here. For [1,2] against [1,2,3], the loop ends
                // and the second enumerator still has an element.
                if (enumerator2.MoveNext())
                    return false;
            }
            return true;
        }
    }
}
