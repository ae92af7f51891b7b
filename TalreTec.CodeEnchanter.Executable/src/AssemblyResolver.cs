/*
 * Supplies AppDomain assembly-resolve handlers that look for a failed assembly in an MSBuild tools
 * folder and a private probing folder before falling back to a handler-free load. It also provides
 * static entry points that set up shared state on Program and pass control to it, plus a workspace
 * factory that opens a solution through MSBuildWorkspace. AssemblyResolver keeps its two search
 * folders in static fields, so Initialize must run before a handler is raised or both folder
 * searches are skipped. Program1.GetToolsPath finds an MSBuild Bin folder that could serve as the
 * msBuildPath argument.
 */
using System;
using System.Linq;
using System.Text;
using TalreTec.CodeEnchanter.Common;
using System.IO;
using System.Reflection;

namespace TalreTec.CodeEnchanter.Executable
{
/// <summary>
/// Every member is static, so one configuration is shared by all three handler variants for the
/// whole process.
/// </summary>
public static class AssemblyResolver
{
        /// <summary>
        /// Relative folder name, combined with the executing assembly's directory during probing;
        /// null or empty turns that search off.
        /// </summary>
        private static string ProbingPrivatePath;
        /// <summary>
        /// Absolute folder checked first by each handler; null or empty skips it.
        /// </summary>
        private static string MSBuildPath;

        /// <summary>
        /// Overwrites both fields on each call, so the last call decides the folders used by later
        /// resolve events.
        /// </summary>
        public static void Initialize(string probingPath, string msBuildPath)
        {
            ProbingPrivatePath = probingPath;
            MSBuildPath = msBuildPath;
        }

        /// <summary>
        /// Appends the text and a newline only if the log file already exists; otherwise the call
        /// writes nothing.
        /// </summary>
        private static void PrivateLog(string log)
        {
            string path = @"D:\MYCELOG.txt";
            if (File.Exists(path))
            {
                File.AppendAllText(path, log);
                File.AppendAllText(path, "\n");
            }
        }

        /// <summary>
        /// Turns the token bytes into lowercase hex, two digits per byte, so bytes 0xb7, 0x7a
        /// become "b77a".
        /// </summary>
        private static string GetPublicKeyTokenFromAssembly(Assembly assembly)
        {
            byte[] token = assembly.GetName().GetPublicKeyToken();
            // "null" matches how an assembly display name writes a missing token, so the text can
            // go straight into a "PublicKeyToken=" clause.
            if (token == null || token.Length == 0)
            {
                return "null";
            }

            string result = string.Empty;
            for (int i = 0; i < token.GetLength(0); i++)
            {
                result += string.Format("{0:x2}", token[i]);
            }

            return result;
        }

        /// <summary>
        /// Runs only for simple names on the assemblyNames list and returns null for the rest. It
        /// searches MSBuildPath, then the probing folder, and otherwise loads by simple name
        /// without this handler and reloads using the version and token found.
        /// </summary>
        public static System.Reflection.Assembly CurrentDomain_AssemblyResolve_ORJ(object sender, ResolveEventArgs args)
        {
            PrivateLog("handler1: " + args.Name);

            AssemblyName requestedAssembly = new AssemblyName(args.Name);
            if (!assemblyNames.Contains(requestedAssembly.Name))
                return null;

            PrivateLog("handler1.1: " + requestedAssembly.ToString());
            PrivateLog("handler1.2: " + requestedAssembly.Version);

            PrivateLog("handler2: " + requestedAssembly.Name);
            if (!string.IsNullOrEmpty(MSBuildPath))
            {
                // Only the ".dll" literal is lowercased; the simple name keeps its case, so
                // "Microsoft.Build, Version=..." becomes "Microsoft.Build.dll".
                string dllToLook = args.Name.Split(',')[0] + ".dll".ToLower();
                string fullPath = Path.Combine(MSBuildPath, dllToLook);
                if (File.Exists(fullPath))
                    return Assembly.LoadFrom(fullPath);
            }

            if (!string.IsNullOrEmpty(ProbingPrivatePath))
            {
                // Probing is relative to this assembly's file location, not the current working
                // directory.
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string dllToLook = args.Name.Split(',')[0] + ".dll".ToLower();
                // With assemblyDir "C:\app" and ProbingPrivatePath "lib/net46", the file looked
                // for is "C:\app\lib/net46\Microsoft.Build.dll".
                string fullPath = Path.Combine(assemblyDir, ProbingPrivatePath, dllToLook);
                if (File.Exists(fullPath))
                    return Assembly.LoadFrom(fullPath);
            }

            // The handler is passed in with the simple name only, so the version and token from
            // the request play no part in this load.
            Assembly assembly = AssemblyResolver123.LoadWithoutHandler(CurrentDomain_AssemblyResolve_ORJ, requestedAssembly.Name);
            Version assemblyLoadedVersion = assembly.GetName().Version;
            string publicKeyTokenLoaded = GetPublicKeyTokenFromAssembly(assembly);

            // Copies the loaded assembly's version and token into the requested name, so the
            // following Assembly.Load asks for an identity that matches an assembly already found.
            requestedAssembly.Version = assemblyLoadedVersion;
            // A throwaway display name parses the hex token text back into bytes, since
            // SetPublicKeyToken takes a byte array.
            requestedAssembly.SetPublicKeyToken(new AssemblyName("x, PublicKeyToken=" + publicKeyTokenLoaded).GetPublicKeyToken());
            // Forces a neutral culture, so a culture in the request does not change the identity
            // passed to Assembly.Load.
            requestedAssembly.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            PrivateLog("handler3: " + requestedAssembly.Name);

            Assembly result = Assembly.Load(requestedAssembly);
            PrivateLog("handler4: " + result.FullName);
            return result;
        }


        /// <summary>
        /// Works like the ORJ handler without the assemblyNames filter, so it tries every failed
        /// assembly, and it also looks in a Roslyn subfolder of MSBuildPath.
        /// </summary>
        public static System.Reflection.Assembly CurrentDomain_AssemblyResolve_OLD(object sender, ResolveEventArgs args)
        {
            PrivateLog("handler1: " + args.Name);

            AssemblyName requestedAssembly = new AssemblyName(args.Name);
            PrivateLog("handler1.1: " + requestedAssembly.ToString());
            PrivateLog("handler1.2: " + requestedAssembly.Version);

            PrivateLog("handler2: " + requestedAssembly.Name);
            if (!string.IsNullOrEmpty(MSBuildPath))
            {
                string dllToLook = args.Name.Split(',')[0] + ".dll".ToLower();
                string fullPath = Path.Combine(MSBuildPath, dllToLook);
                if (File.Exists(fullPath))
                    return Assembly.LoadFrom(fullPath);

                // Second MSBuild location, tried only when the file is not directly in
                // MSBuildPath.
                fullPath = Path.Combine(MSBuildPath, "Roslyn", dllToLook);
                if (File.Exists(fullPath))
                    return Assembly.LoadFrom(fullPath);
            }

            if (!string.IsNullOrEmpty(ProbingPrivatePath))
            {
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string dllToLook = args.Name.Split(',')[0] + ".dll".ToLower();
                string fullPath = Path.Combine(assemblyDir, ProbingPrivatePath, dllToLook);
                if (File.Exists(fullPath))
                    return Assembly.LoadFrom(fullPath);
            }

            // Passes its own method as the handler, matching the handler that is running.
            Assembly assembly = AssemblyResolver123.LoadWithoutHandler(CurrentDomain_AssemblyResolve_OLD, requestedAssembly.Name);
            Version assemblyLoadedVersion = assembly.GetName().Version;
            string publicKeyTokenLoaded = GetPublicKeyTokenFromAssembly(assembly);

            requestedAssembly.Version = assemblyLoadedVersion;
            requestedAssembly.SetPublicKeyToken(new AssemblyName("x, PublicKeyToken=" + publicKeyTokenLoaded).GetPublicKeyToken());
            requestedAssembly.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            PrivateLog("handler3: " + requestedAssembly.Name);

            Assembly result = Assembly.Load(requestedAssembly);
            PrivateLog("handler4: " + result.FullName);
            return result;
        }

        /// <summary>
        /// Tries the MSBuild folder, its Roslyn subfolder and the probing folder for every request,
        /// and only then applies the assemblyNames filter. Any exception along the way becomes
        /// null.
        /// </summary>
        public static System.Reflection.Assembly CurrentDomain_AssemblyResolve_NEW(object sender, ResolveEventArgs args)
        {
            PrivateLog("handler1: " + args.Name);

            AssemblyName requestedAssembly = new AssemblyName(args.Name);
            PrivateLog("handler1.1: " + requestedAssembly.ToString());
            PrivateLog("handler1.2: " + requestedAssembly.Version);

            PrivateLog("handler2: " + requestedAssembly.Name);
            // Because of this try, a failed load makes the handler return null, so the runtime
            // reports the original load failure rather than an error from this handler.
            try
            {
                if (!string.IsNullOrEmpty(MSBuildPath))
                {
                    string dllToLook = args.Name.Split(',')[0] + ".dll".ToLower();
                    string fullPath = Path.Combine(MSBuildPath, dllToLook);
                    if (File.Exists(fullPath))
                        return Assembly.LoadFrom(fullPath);

                    fullPath = Path.Combine(MSBuildPath, "Roslyn", dllToLook);
                    if (File.Exists(fullPath))
                        return Assembly.LoadFrom(fullPath);
                }

                if (!string.IsNullOrEmpty(ProbingPrivatePath))
                {
                    string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string dllToLook = args.Name.Split(',')[0] + ".dll".ToLower();
                    string fullPath = Path.Combine(assemblyDir, ProbingPrivatePath, dllToLook);
                    if (File.Exists(fullPath))
                        return Assembly.LoadFrom(fullPath);
                }

                // Filtering here, after the folder searches, means a file found in either folder
                // is loaded even if its name is not on the list.
                if (!assemblyNames.Contains(requestedAssembly.Name))
                    return null;

                // Returns the handler-free load result directly, without the version and token
                // rewrite done by the other two variants.
                return AssemblyResolver123.LoadWithoutHandler(CurrentDomain_AssemblyResolve_NEW, requestedAssembly.Name);
            }
            catch
            {
                // Empty catch swallows every exception type, including failures from LoadFrom on a
                // file that exists but cannot be loaded.
                return null;
            }
        }


        /// <summary>
        /// Simple names the ORJ and NEW handlers accept; Contains compares whole strings with case,
        /// and repeated entries do not change the result.
        /// </summary>
        static string[] assemblyNames = { "Microsoft.Extensions.Logging.Abstractions", "Microsoft.Build", "Microsoft.Build.Framework", "Microsoft.Build.Tasks.Core", "Microsoft.Build.Utilities.Core", "System.Collections.Immutable", "FileSystem", "FileSystem.Primitives", "System.Security.Cryptography.Primitives", "Compression", "System.Xml.XPath.XDocument", "System.Threading.Thread", "System.Runtime", "System.Linq", "System.Runtime.Extensions", "System.IO", "System.Runtime.InteropServices", "System.Reflection", "System.Security.Cryptography.Algorithms", "System.Linq.Expressions", "Metadata", "System.Composition.AttributedModel", "System.Composition.Runtime", "System.Composition.TypedParts", "System.Composition.Hosting", "System.ValueTuple", "System.Collections.Immutable", "Compression", "System.ValueTuple", "Metadata", "System.Security.Cryptography.Algorithms", "System.Text.Encoding.CodePages", "System.Composition.AttributedModel", "System.Composition.Runtime", "System.Composition.TypedParts", "System.Composition.Hosting", "System.Threading.Tasks.Dataflow", "System.Xml.XPath.XDocument" };
    }
    /// <summary>
    /// Entry points that prepare Program's shared state through Init before handing the call to
    /// Program; HelloWorld is the only one that does not reach Init.
    /// </summary>
    public class Program1
    {
        /// <summary>
        /// Find MsBuild tools path.
        /// </summary>
        /// <returns>Path to tools (MSBuild).</returns>
        public static string GetToolsPath()
        {
            // Checks the Visual Studio 2019 editions, then 2017, then standalone MSBuild 14.0 and
            // 12.0, and returns the Bin folder of the first MSBuild.exe found.
            string progFilesx86Path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
            if (File.Exists(Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2019\Enterprise\MSBuild\Current\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2019\Enterprise\MSBuild\Current\Bin");
            }
            if (File.Exists(Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2019\Professional\MSBuild\Current\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2019\Professional\MSBuild\Current\Bin");
            }
            if (File.Exists(Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2019\Community\MSBuild\Current\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2019\Community\MSBuild\Current\Bin");
            }

            if (File.Exists(Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin");
            }
            if (File.Exists(Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2017\Professional\MSBuild\15.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2017\Professional\MSBuild\15.0\Bin");
            }
            if (File.Exists(Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin");
            }

            if (File.Exists(Path.Combine(progFilesx86Path, @"MSBuild\14.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"MSBuild\14.0\Bin");
            }
            if (File.Exists(Path.Combine(progFilesx86Path, @"MSBuild\12.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(progFilesx86Path, @"MSBuild\12.0\Bin");
            }
            // Reached only when none of the eight MSBuild.exe paths exists.
            throw new Exception("Could not locate the tools(MSBuild) path.");
        }

        private static void Init1(string pluginPath)
        {
        }
        /// <summary>
        /// Runs on each entry call, so every call installs a new WorkspaceManagerFW and resets the
        /// probing path on Program.
        /// </summary>
        private static void Init()
        {
            Program.ProbingPrivatePath = "lib/net46";
            Program.workspaceManager = new WorkspaceManagerFW();
        }

        public static int ProcessHelloWorld(string arg)
        {
            Init();
            return Program.ProcessHelloWorld(arg);
        }

        /// <summary>
        /// Prints the argument and returns a fixed value without touching Program.
        /// </summary>
        public static int HelloWorld(string arg)
        {
            Console.WriteLine("Hello Enchanter " + arg);
            return 11;
        }

        /// <summary>
        /// Runs ExecuteMain with an empty solution path and zero buffers; the return value does not
        /// depend on the outcome.
        /// </summary>
        public static int TestYo(string enchanterPath)
        {
            ExecuteMain("my_ce_init", string.Empty, enchanterPath, 0, 0);
            return 1001;
        }

        public static int TestHo(string solutionPathPLUSenchanterPath)
        {
            // Takes a single string "solution|enchanter"; input without a '|' makes arr[1] throw
            // IndexOutOfRangeException.
            string[] arr = solutionPathPLUSenchanterPath.Split(new[] { '|' });

            ExecuteMain("my_ce_sol", arr[0], arr[1], 0, 0);
            return 1002;
        }
        public static int ProcessCLR(string arg)
        {
            Init();
            return Program.ProcessCLR(arg);
        }

        /// <summary>
        /// The buffers arrive as long values and are passed on unchanged to Program.ExecuteMain.
        /// </summary>
        public static void ExecuteMain(string argument, string solutionPath, string enchanterPath, long bufferInPtr, long bufferOutPtr)
        {
            Init();
            Program.ExecuteMain(argument, solutionPath, enchanterPath, bufferInPtr, bufferOutPtr);
        }

        /// <summary>
        /// Calls Init, then IOI.Initialize with zero pointers, then Program.Main, in that order.
        /// </summary>
        public static void Main(string[] args)
        {
            Init();
            IOI.Initialize(IntPtr.Zero, IntPtr.Zero);
            Program.Main(args);
        }
    }

    /// <summary>
    /// Opens solutions through MSBuildWorkspace for the IWorkspaceManager interface.
    /// </summary>
    public class WorkspaceManagerFW : IWorkspaceManager
    {
        /// <summary>
        /// Blocks on OpenSolutionAsync and returns the workspace whatever diagnostics it reports; a
        /// failed open comes back as an exception thrown by Result.
        /// </summary>
        public Microsoft.CodeAnalysis.Workspace CreateWorkspace(string solutionPath)
        {
            var ws = Microsoft.CodeAnalysis.MSBuild.MSBuildWorkspace.Create();
            var sol = ws.OpenSolutionAsync(solutionPath).Result;
            return ws;
        }

        public Microsoft.CodeAnalysis.Workspace CreateWorkspace(string solutionPath, out string error)
        {
            error = null;
            var ws = Microsoft.CodeAnalysis.MSBuild.MSBuildWorkspace.Create();
            var sol = ws.OpenSolutionAsync(solutionPath).Result;
            // Any diagnostic counts here, warnings as well as failures, except the
            // project-not-found case for unityproj files.
            if (ws.Diagnostics.Any())
            {
                bool headerDisplayed = false;
                foreach (var diagItem in ws.Diagnostics)
                {
                    // A failure about a missing project file ending in "unityproj'" is logged as a
                    // warning and does not fail the open.
                    if (diagItem.Kind == Microsoft.CodeAnalysis.WorkspaceDiagnosticKind.Failure && diagItem.Message.StartsWith("Project file not found") && diagItem.Message.EndsWith("unityproj'"))
                    {
                        ELogger.Log(ELogger.Level.WARNING, diagItem.ToString());
                    }
                    else
                    {
                        // Logs the header once, before the first diagnostic that counts.
                        if (!headerDisplayed)
                            ELogger.Log(ELogger.Level.INFO, string.Format("Listing msWorkspace errors"));
                        ELogger.Log(ELogger.Level.INFO, diagItem.ToString());
                        headerDisplayed = true;
                    }
                }
                // If any diagnostic counted, the caller gets null and a fixed error code in place
                // of the workspace.
                if (headerDisplayed)
                {
                    error = "my_ce_err_msw";
                    // Disposed here because the caller receives null and cannot dispose it.
                    ws.Dispose();
                    return null;
                }
            }
            return ws;
        }
    }


}//namespace
