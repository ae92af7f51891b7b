/*
 * Acts as a command-driven back end for a host that talks to it through IOI. It is entered either
 * through Main or through ProcessCLR and ExecuteMain, which first decode a separator-joined
 * argument string carrying two buffer addresses and log settings. Main loads EnchanterOptions from
 * the enchanter directory and then runs one of three commands: list the enchanters, describe a
 * solution, or enchant JSON documents one by one until the host sends my_ce_end. Results go back
 * as JSON text and failures as short my_ce_err tokens, and ELogger entries are forwarded over the
 * same channel behind a my_ce_ls marker. When attached to AssemblyResolve,
 * CurrentDomain_AssemblyResolve finds a fixed list of dependencies in a folder beside the
 * executable or by simple name, and PrivateLog writes optional trace lines to a file.
 */
using TalreTec.CodeEnchanter.Common;
using TalreTec.CodeEnchanter.Core;
using Microsoft.CodeAnalysis;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using static TalreTec.CodeEnchanter.Common.ELogger;

namespace TalreTec.CodeEnchanter.Executable
{
    public class Program
    {
        /// <summary>
        /// Passed to Enchanter.GetSolutionDetails as a progress callback. Each call sends one
        /// my_ce_prog_get_sol message, so during my_ce_sol the host may see any number of these
        /// before the result.
        /// </summary>
        private static void OnInitializeProgress()
        {
            IOI.Write("my_ce_prog_get_sol");
        }
        /// <summary>
        /// Folder, relative to the directory of the executing assembly, that
        /// CurrentDomain_AssemblyResolve searches first. Null or empty skips the file lookup and
        /// goes straight to loading by simple name.
        /// </summary>
        public static string ProbingPrivatePath = "lib/net46"; 

        private static Dictionary<string, string> assemblyTokens = new Dictionary<string, string>();
        private static Dictionary<string, string> assemblyVersions = new Dictionary<string, string>();
        /// <summary>
        /// Simple names the resolve handler answers for; a request for any other name returns null
        /// at once. Some names appear more than once, which does not change the Contains test.
        /// </summary>
        private static string[] assemblyNames = new[] {
            "Microsoft.Extensions.Logging.Abstractions",
            "Microsoft.Build",
            "Microsoft.Build.Framework",
            "Microsoft.Build.Tasks.Core",
            "Microsoft.Build.Utilities.Core",
            "System.Collections.Immutable",
            "System.IO.FileSystem",
            "System.IO.FileSystem.Primitives",
            "System.Security.Cryptography.Primitives",
            "System.IO.Compression",
            "System.Xml.XPath.XDocument",
            "System.Threading.Thread",
            "System.Runtime", 
            "System.Linq",
            "System.Runtime.Extensions",
            "System.IO",
            "System.Runtime.InteropServices",
            "System.Reflection",
            "System.Security.Cryptography.Algorithms",
            "System.Linq.Expressions",
            "System.Reflection.Metadata",

            "System.Composition.AttributedModel",
            "System.Composition.Runtime",
            "System.Composition.TypedParts",
            "System.Composition.Hosting",
            "System.ValueTuple",
            "System.Collections.Immutable",
            "System.IO.Compression",
            "System.ValueTuple",
            "System.Reflection.Metadata",
            "System.Security.Cryptography.Algorithms",
            "System.Text.Encoding.CodePages",

            "System.Composition.AttributedModel", 
            "System.Composition.Runtime", 
            "System.Composition.TypedParts", 
            "System.Composition.Hosting", 

            "System.Threading.Tasks.Dataflow",
            "System.Xml.XPath.XDocument",
        }; 

        /// <summary>
        /// Runs before any static member of Program is first used, so log forwarding is set up
        /// before Main, ProcessCLR or the resolver runs. The HasSubscriber check leaves an already
        /// attached listener as the only one instead of adding this forwarder beside it.
        /// </summary>
        static Program()
        {
            assemblyTokens["System.Collections.Immutable"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.IO.Compression"] = "b77a5c561934e089";
            assemblyTokens["System.ValueTuple"] = "cc7b13ffcd2ddd51";
            assemblyTokens["System.Reflection.Metadata"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Security.Cryptography.Algorithms"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Text.Encoding.CodePages"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Composition.AttributedModel"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Composition.Runtime"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Composition.TypedParts"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Composition.Hosting"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Threading.Tasks.Dataflow"] = "b03f5f7f11d50a3a";
            assemblyTokens["System.Xml.XPath.XDocument"] = "b03f5f7f11d50a3a";

            assemblyVersions["System.Collections.Immutable"] = "1.2.3.0";
            assemblyVersions["System.IO.Compression"] = "4.1.2.0";
            assemblyVersions["System.ValueTuple"] = "4.0.3.0";
            assemblyVersions["System.Reflection.Metadata"] = "1.4.3.0";
            assemblyVersions["System.Security.Cryptography.Algorithms"] = "4.3.0.0";
            assemblyVersions["System.Text.Encoding.CodePages"] = "4.1.1.0";
            assemblyVersions["System.Composition.AttributedModel"] = "1.0.33.0";
            assemblyVersions["System.Composition.Runtime"] = "1.0.33.0";
            assemblyVersions["System.Composition.TypedParts"] = "1.0.33.0";
            assemblyVersions["System.Composition.Hosting"] = "1.0.33.0";
            assemblyVersions["System.Threading.Tasks.Dataflow"] = "4.6.3.0";
            assemblyVersions["System.Xml.XPath.XDocument"] = "4.1.0.0";

            if (!ELogger.HasSubscriber)
            {
                ELogger.OnLogged += ELogger_OnLogged;
            }
        }

        /// <summary>
        /// Sends each log entry as three IOI messages in order: the my_ce_ls marker, the level as
        /// its integer value, then the text. The host must read all three together, since these
        /// triples can fall between any of the replies Main writes.
        /// </summary>
        private static void ELogger_OnLogged(Level level, string message)
        {
            IOI.Write("my_ce_ls");
            IOI.Write(((int) level).ToString());
            IOI.Write(message);
        }

        /// <summary>
        /// Must be assigned by the caller before my_ce_sol or my_ce_ench. While it is null,
        /// CreateWorkspace throws a NullReferenceException, and the command's catch turns that into
        /// its error token.
        /// </summary>
        public static IWorkspaceManager workspaceManager;

        /// <summary>
        /// Builds the lowercase hex form of the token, two digits per byte, so the bytes 0x0A,0xFF
        /// give "0aff". An assembly without a token yields the literal text "null", which is the
        /// display-name form for an unsigned assembly, so CurrentDomain_AssemblyResolve can parse
        /// it back.
        /// </summary>
        private static string GetPublicKeyTokenFromAssembly(Assembly assembly)
        {
            var token = assembly.GetName().GetPublicKeyToken();
            if (token == null || token.Length == 0)
            {
                return "null";
            }

            string ret = string.Empty;
            for (int i = 0; i < token.GetLength(0); i++)
                ret += string.Format("{0:x2}", token[i]);

            return ret;
        }

        /// <summary>
        /// Loads by name with the resolve handler detached, so a failed nested lookup cannot
        /// re-enter CurrentDomain_AssemblyResolve. A failure is logged and gives null instead of
        /// throwing.
        /// </summary>
        private static Assembly LoadAssembly(string name)
        {
            PrivateLog($"ass1.1");
            Assembly assembly = null;
            try
            {
                System.AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;

                PrivateLog($"ass1.2");
                assembly = Assembly.Load(name);
                PrivateLog($"ass1.3");
            }
            catch (Exception e)
            {
                PrivateLog($"ass1.4");
                ELogger.Log(Level.Error, e.ToString());
            }
            finally
            {
                PrivateLog($"ass1.5");
                // Attached again in finally so the handler returns whether the load succeeded or
                // threw. This also attaches it if it was not attached before the call.
                System.AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                PrivateLog($"ass1.6");
            }

            PrivateLog($"ass1.7");

            return assembly;
        }

        /// <summary>
        /// Same logging and null-on-failure behaviour as the string overload, but the resolve
        /// handler stays attached during the load.
        /// </summary>
        private static Assembly LoadAssembly(AssemblyName name)
        {
            PrivateLog($"ass2.1");

            Assembly assembly = null;
            try
            {
                PrivateLog($"ass2.2");
                assembly = Assembly.Load(name);
                PrivateLog($"ass2.3");
            }
            catch (Exception e)
            {
                PrivateLog($"ass2.4");
                Log(ELogger.Level.Error, e.ToString());
            }
            finally
            {
                PrivateLog($"ass2.5");
                PrivateLog($"ass2.6");
            }

            PrivateLog($"ass2.7");

            return assembly;
        }

        /// <summary>
        /// Handles AssemblyResolve for names in assemblyNames. If ProbingPrivatePath is set and the
        /// file exists there, that file is returned as is. Otherwise the assembly is loaded by
        /// simple name, and the requested name is rewritten to that assembly's version and token
        /// with invariant culture before loading again. A request for another version is therefore
        /// answered by whichever version the simple-name load found. Returns null when nothing
        /// could be loaded, which leaves the failure to the runtime.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            PrivateLog($"handler1: {args.Name}");
            AssemblyName an = new AssemblyName(args.Name);

            if (!assemblyNames.Contains(an.Name))
            {
                return null;
            }

            PrivateLog($"handler1.1: {an.ToString()}");
            // Version can be null when the request gives only a simple name.
            PrivateLog($"handler1.2: {an.Version?.ToString()}");
            PrivateLog($"handler2: {an.Name}");

            Assembly loadedAssembly;
            if (!string.IsNullOrEmpty(ProbingPrivatePath))
            {
                string codebaseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                
                // Takes the simple name before the first comma and appends ".dll", so
                // "System.ValueTuple, Version=..., Culture=neutral" looks for
                // System.ValueTuple.dll in the probing folder.
                string assemblyName = args.Name.Split(',')[0] + ".dll".ToLower();
                string assemblyPath = Path.Combine(codebaseDirectory, ProbingPrivatePath, assemblyName);
                
                if (File.Exists(assemblyPath))
                {
                    // LoadFrom returns the file found here without comparing its version or token
                    // to the request.
                    return Assembly.LoadFrom(assemblyPath);
                }

                loadedAssembly = LoadAssembly(an.Name);
            }
            else
            {
                loadedAssembly = LoadAssembly(an.Name);
            }

            if (loadedAssembly == null)
            {
                return null;
            }

            var version = loadedAssembly.GetName().Version;

            string token = GetPublicKeyTokenFromAssembly(loadedAssembly);

            an.Version = version;

            // Parses a throwaway display name to turn the hex text back into bytes. With "null"
            // the token comes back empty, which marks the rewritten name as unsigned.
            string tokenLine = "x, PublicKeyToken=" + token;
            AssemblyName tokenName = new AssemblyName(tokenLine);
            byte[] tokenByte = tokenName.GetPublicKeyToken();
            an.SetPublicKeyToken(tokenByte);
            



            an.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;


            PrivateLog($"handler3: {an.Name}");

            // Loads by the rewritten name, which now matches the assembly found above.
            var resolvedAssembly = Assembly.Load(an);
            PrivateLog($"handler4: {resolvedAssembly.FullName}");

            return resolvedAssembly;
        }

        /// <summary>
        /// Set from argument field 5 by ProcessHelloWorld and ProcessCLR; until then PrivateLog
        /// does nothing.
        /// </summary>
        private static bool IsPrivateLogging = false;
        private static string PrivateLogPath = null;
        /// <summary>
        /// True until the first line reaches the file, so the first write of the process empties
        /// the log and later calls append.
        /// </summary>
        private static bool _privateLogFirst = true;

        private static bool IsPrintingPrivateLog = false;

        /// <summary>
        /// Appends the line plus "\n" to PrivateLogPath when logging is on, and echoes it to the
        /// console only when IsPrintingPrivateLog is set. With a null path nothing reaches the file
        /// and _privateLogFirst stays true, so truncation waits for the first write after a path
        /// exists.
        /// </summary>
        private static void PrivateLog(string log)
        {
            if (!IsPrivateLogging)
            {
                return;
            }

            if (IsPrintingPrivateLog)
            {
                Console.WriteLine(log);
            }
            
            string path = PrivateLogPath;
            if (path == null)
            {
                return;
            }
            if (_privateLogFirst)
            {
                File.WriteAllText(path, string.Empty);
            }

            _privateLogFirst = false;
            File.AppendAllText(path, log);
            File.AppendAllText(path, "\n");
        }

        /// <summary>
        /// Decodes the same argument string as ProcessCLR but only prints field 2 through
        /// HelloWorld, so no IOI channel is opened and no command runs. It returns the fixed 444
        /// whatever HelloWorld returns.
        /// </summary>
        public static int ProcessHelloWorld(string arg)
        {
            PrivateLog("process clr hw");

            PrivateLog($"process clr hw 2");
            PrivateLog($"process clr hw 2 arg: {arg}");
            PrivateLog($"process clr hw 2 sep: |@_my@_|");
            // Fields are joined by the |@_my@_| separator: 0 and 1 are buffer addresses as decimal
            // integers, 2 the command argument, 3 the solution path, 4 the enchanter directory, 5
            // the private logging flag and 6 the private log path. For "100|@_my@_|200|@_my@_|x",
            // fields 3 to 6 come back null from ElementAtOrDefault.
            var splits = arg.Split(new string[] { "|@_my@_|" }, StringSplitOptions.None);
            PrivateLog($"process clr hw 2 len: {splits.Length}");
            PrivateLog($"process clr hw 2 frs: {splits.FirstOrDefault()}");

            PrivateLog($"process clr hw 3");
            // Fields 0 and 1 are required. Fewer than two fields throw IndexOutOfRangeException,
            // and non-numeric text throws FormatException from long.Parse.
            long bufferInPtr = long.Parse(splits[0]);
            long bufferOutPtr = long.Parse(splits[1]);

            PrivateLog($"process clr hw 4");
            string myarg = splits.ElementAtOrDefault(2);
            string solutionPath = splits.ElementAtOrDefault(3);

            PrivateLog($"process clr hw 5");
            string enchanterPath = splits.ElementAtOrDefault(4);
            string privateLogStr = splits.ElementAtOrDefault(5);
            string privateLogPath = splits.ElementAtOrDefault(6);

            PrivateLog("split clr hw");

            // TryParse sets false for a null or unparsable flag, so logging stays off unless field
            // 5 reads like "true". PrivateLog calls above this line follow the setting left by the
            // previous call.
            bool.TryParse(privateLogStr, out IsPrivateLogging);
            if (!string.IsNullOrEmpty(privateLogPath))
            {
                PrivateLogPath = privateLogPath;
            }
            // PrivateLogPath is static, so a path from an earlier call is kept when field 6 is
            // empty, and the default applies only if none was ever set. The enchanter directory is
            // joined by plain concatenation, so it must end with a separator: "/opt/ce/" gives
            // "/opt/ce/EnchanterLowLevelLog.txt".
            if (PrivateLogPath == null)
            {
                PrivateLogPath = enchanterPath + "EnchanterLowLevelLog.txt";
                PrivateLog("private log path");
            }

            HelloWorld(myarg);
            PrivateLog("process clr hw 444");

            return 444;
        }

        public static int HelloWorld(string arg)
        {
            Console.WriteLine("Hello Enchanter " + arg);
            
            return 11;
        }

        /// <summary>
        /// Runs my_ce_init with zero buffer addresses, so IOI.Initialize gets IntPtr.Zero for both
        /// buffers, and returns the fixed 1001.
        /// </summary>
        public static int TestYo(string enchanterPath)
        {
            ExecuteMain("my_ce_init", string.Empty, enchanterPath, 0, 0);

            return 1001;
        }

        public static int TestHo(string solutionPathPLUSenchanterPath)
        {
            // Expects "solution|enchanterDir". Without a '|', splits[1] throws
            // IndexOutOfRangeException, and any further '|' characters push the rest into parts
            // that are ignored.
            var splits = solutionPathPLUSenchanterPath.Split('|');

            ExecuteMain("my_ce_sol", splits[0], splits[1], 0, 0);

            return 1002;
        }

        /// <summary>
        /// Decodes the same field layout as ProcessHelloWorld, then runs a full command through
        /// ExecuteMain. It returns 444 only after Main finishes, which for my_ce_ench includes the
        /// whole document loop.
        /// </summary>
        public static int ProcessCLR(string arg)
        {
            PrivateLog("process clr");
            var splits = arg.Split(new string[] { "|@_my@_|" }, StringSplitOptions.None);
            long bufferInPtr = long.Parse(splits[0]);
            long bufferOutPtr = long.Parse(splits[1]);

            string argument = splits.ElementAtOrDefault(2);
            string solutionPath = splits.ElementAtOrDefault(3);

            string enchanterPath = splits.ElementAtOrDefault(4);
            string privateLogStr = splits.ElementAtOrDefault(5);
            string privateLogPath = splits.ElementAtOrDefault(6);

            PrivateLog("split clr");

            bool.TryParse(privateLogStr, out IsPrivateLogging);
            if (!string.IsNullOrEmpty(privateLogPath))
            {
                PrivateLogPath = privateLogPath;
            }
            if (PrivateLogPath == null)
            {
                PrivateLogPath = enchanterPath + "EnchanterLowLevelLog.txt";
                PrivateLog("private log path");
            }

            // Main calls Replace on args[1] and args[2], so fields 3 and 4 need to be present.
            // Missing ones arrive as null and throw before any reply or my_ce_ter is written.
            ExecuteMain(argument, solutionPath, enchanterPath, bufferInPtr, bufferOutPtr);
            PrivateLog("process clr 444");
            return 444;
        }

        /// <summary>
        /// Opens IOI on the two buffers before Main, since every branch of Main, log forwarding
        /// included, writes through IOI. Main always gets three elements here, so it passes its
        /// length check.
        /// </summary>
        public static void ExecuteMain(string argument, string solutionPath, string enchanterPath, long bufferInPtr, long bufferOutPtr)
        {
            PrivateLog("exec main");
            PrivateLog($"{bufferInPtr}|@_my@_|{bufferOutPtr}");

            PrivateLog($"append test");

            IntPtr bufferIn = (IntPtr)bufferInPtr;
            IntPtr bufferOut = (IntPtr)bufferOutPtr;

            PrivateLog($"ioi.initialize");
            IOI.Initialize(bufferIn, bufferOut);

            PrivateLog("main");
            Main(new[] { argument, solutionPath, enchanterPath });
        }

        /// <summary>
        /// Reads EnchanterOptions.txt from the enchanter directory, joined without a separator, and
        /// replaces the global EnchanterOptions.Instance. Read or JSON failures propagate to the
        /// caller.
        /// </summary>
        private static void InitializeOptions(string enchanterPath)
        {
            EnchanterOptions.Instance = JsonConvert.DeserializeObject<EnchanterOptions>(File.ReadAllText(enchanterPath + @"EnchanterOptions.txt"));
            ELogger.Log(ELogger.Level.Debug, "Options initialized (2)");
        }

        /// <summary>
        /// Handles exactly one command per call, chosen by args[0]. args[1] is the solution path
        /// and args[2] the enchanter directory. A wrong argument count is answered with
        /// my_ce_err_arg and an unknown command with my_ce_err_arg2.
        /// </summary>
        public static void Main(string[] args)
        {
            PrivateLog("main enter");
            ELogger.Log(ELogger.Level.Trace, $"Starting executable with arguments {string.Join(" ", args)}");

            PrivateLog("main enter2");
            PrivateLog($"Starting executable with arguments {string.Join(" ", args)}");


            if (args.Length == 3)
            {
                // Double quotes are removed from both paths, so a quoted path such as "a b.sln"
                // becomes a b.sln.
                var sol = args[1].Replace("\"", "");
                var ench = args[2].Replace("\"", "");


                PrivateLog("init options");

                try
                {
                    InitializeOptions(ench);
                }
                catch (Exception ex)
                {
                    // The options in place (the defaults at first) stay, so the command still ends with my_ce_ter.
                    ELogger.Log(ELogger.Level.Error, ex.ToString());
                }

                PrivateLog("init options2");
                // my_ce_init writes the enchanter list as JSON, or my_ce_err_get_ench or
                // my_ce_err_ser_ench on failure. Serialization is skipped when the list could not
                // be obtained.
                if (args[0] == "my_ce_init")
                {
                    PrivateLog($"case 0");
                    MyEnchanterList list = null;
                    try
                    {
                        ELogger.Log(ELogger.Level.Trace, $"Getting enchanters");
                        PrivateLog($"case 0.1");
                        list = Enchanter.GetEnchanters();
                        PrivateLog($"case 0.2");
                    }
                    catch (Exception ex)
                    {
                        PrivateLog($"case 0.3");
                        ELogger.Log(ELogger.Level.Error, ex.ToString());
                        IOI.Write("my_ce_err_get_ench");
                    }
                    if (list != null)
                    {
                        PrivateLog($"case 0.4");
                        try
                        {
                            ELogger.Log(ELogger.Level.Trace, $"Serializing enchanters");
                            string output = JsonConvert.SerializeObject(list);
                            PrivateLog($"case 0.5");
                            ELogger.Log(ELogger.Level.Debug, $"Init output {output.Length}");
                            ELogger.Log(ELogger.Level.Debug, output);
                            IOI.Write(output);
                            PrivateLog($"case 0.6");
                        }
                        catch (Exception ex)
                        {
                            PrivateLog($"case 0.7");
                            ELogger.Log(ELogger.Level.Error, ex.ToString());
                            IOI.Write("my_ce_err_ser_ench");
                        }
                    }
                }
                else if (args[0] == "my_ce_sol")
                {
                    PrivateLog($"case 1");
                    string errorMessage = null;
                    MySolution solution = null;
                    try
                    {
                        PrivateLog($"case 1.1");
                        ELogger.Log(ELogger.Level.Trace, $"Creating workspace");
                        Workspace workspace = workspaceManager.CreateWorkspace(sol, out errorMessage);
                        if (workspace != null)
                        {
                            PrivateLog($"case 1.2.0");
                            ELogger.Log(ELogger.Level.Trace, $"Getting solution details");
                            solution = Enchanter.GetSolutionDetails(workspace, sol, ench, out errorMessage, OnInitializeProgress);
                            PrivateLog($"case 1.2.1");
                        }
                        else
                        {
                            solution = null;
                            PrivateLog($"case 1.2.2");
                        }

                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        PrivateLog($"case 1.3.1");
                        ELogger.Log(ELogger.Level.Error, ex.ToString());
                        foreach (var inner in ex.LoaderExceptions)
                        {
                            ELogger.Log(ELogger.Level.Error, $"LoaderException: {inner.ToString()}");
                        }
                        IOI.Write("my_ce_err_get_sol");
                    }
                    catch (Exception ex)
                    {
                        PrivateLog($"case 1.3");
                        ELogger.Log(ELogger.Level.Error, ex.ToString());
                        IOI.Write("my_ce_err_get_sol");
                    }
                    if (solution == null)
                    {
                        PrivateLog($"case 1.4");
                        if (errorMessage != null)
                        {
                            IOI.Write(errorMessage);
                        }
                    }
                    else
                    {
                        try
                        {
                            PrivateLog($"case 1.5");
                            ELogger.Log(ELogger.Level.Trace, $"Serializing solution details");
                            string output = JsonConvert.SerializeObject(solution);
                            PrivateLog($"case 1.6");
                            ELogger.Log(ELogger.Level.Debug, $"Sol output {output.Length}");
                            ELogger.Log(ELogger.Level.Debug, output);
                            IOI.Write(output);
                            PrivateLog($"case 1.7");
                        }
                        catch (Exception ex)
                        {
                            PrivateLog($"case 1.8");
                            ELogger.Log(ELogger.Level.Error, ex.ToString());
                            IOI.Write("my_ce_err_ser_sol");
                        }
                    }
                }
                else if (args[0] == "my_ce_ench")
                {
                    PrivateLog($"case 2");
                    string errorMessage = null;
                    Enchanter enchanter = null;
                    IManager manager = null;
                    try
                    {
                        PrivateLog($"case 2.0");
                        ELogger.Log(ELogger.Level.Trace, $"Creating manager");
                        manager = new AutoInputManager.UnityInputManager(ench, null, null);
                        PrivateLog($"case 2.0.1");
                    }
                    catch (Exception ex)
                    {
                        PrivateLog($"case 2.0.2");
                        ELogger.Log(ELogger.Level.Error, ex.ToString());
                        IOI.Write("my_ce_err_cre_mngr");
                    }
                    try
                    {
                        PrivateLog($"case 2.1");
                        ELogger.Log(ELogger.Level.Trace, $"Creating workspace");
                        Microsoft.CodeAnalysis.Workspace workspace = workspaceManager.CreateWorkspace(sol, out errorMessage);
                        if (workspace != null)
                        {
                            PrivateLog($"case 2.2.0");
                            ELogger.Log(ELogger.Level.Trace, $"Creating enchanter");
                            enchanter = new TalreTec.CodeEnchanter.Core.Enchanter(workspace, manager);
                            PrivateLog($"case 2.2.1");
                        }
                        else
                        {
                            enchanter = null;
                            PrivateLog($"case 2.2.2");
                        }
                    }
                    catch (Exception ex)
                    {
                        PrivateLog($"case 2.3");
                        ELogger.Log(ELogger.Level.Error, ex.ToString());
                        IOI.Write("my_ce_err_cre_ench");
                    }

                    // Whether building failed by an exception or by a null workspace, the host
                    // ends up with my_ce_err_cre_ench and never receives my_ce_it.
                    if (enchanter == null)
                    {
                        IOI.Write("my_ce_err_cre_ench");
                    }
                    else
                    {
                        // Each round sends my_ce_it, reads one message, and answers with the
                        // enchanted document or a single error token. After any failure the loop
                        // continues, so the host gets my_ce_it again and can send the next
                        // document.
                        while (true)
                        {
                            PrivateLog($"case 2.4");
                            string input = string.Empty;
                            try
                            {
                                ELogger.Log(ELogger.Level.Trace, $"Ready for enchanting");
                                IOI.Write("my_ce_it");
                                input = IOI.Read();
                                PrivateLog($"case 2.5");
                                ELogger.Log(ELogger.Level.Debug, $"Ench input (1) {input.Length}");
                                ELogger.Log(ELogger.Level.Debug, input);
                                PrivateLog($"case 2.6");
                            }
                            catch (Exception ex)
                            {
                                PrivateLog($"case 2.7");
                                ELogger.Log(ELogger.Level.Error, ex.ToString());
                                IOI.Write("my_ce_err_read_inp");
                                continue;
                            }

                            PrivateLog($"case 2.8");
                            // Only the exact text my_ce_end ends the loop; anything else is
                            // treated as MyDocument JSON.
                            if (input == "my_ce_end")
                            {
                                break;
                            }

                            PrivateLog($"case 2.9");
                            MyDocument document = null;
                            try
                            {
                                ELogger.Log(ELogger.Level.Trace, $"Deserializing document");
                                document = JsonConvert.DeserializeObject<MyDocument>(input);
                                PrivateLog($"case 2.10");
                            }
                            catch (Exception ex)
                            {
                                PrivateLog($"case 2.11");
                                ELogger.Log(ELogger.Level.Error, ex.ToString());
                                IOI.Write("my_ce_err_dser_doc");
                                continue;
                            }

                            try
                            {
                                PrivateLog($"case 2.12");
                                ELogger.Log(ELogger.Level.Trace, $"Enchanting document");
                                // Enchant works on the deserialized object in place. The same
                                // object is serialized below, so only changes made to it reach the
                                // host.
                                enchanter.Enchant(document);
                                PrivateLog($"case 2.13");
                            }
                            catch (Exception ex)
                            {
                                PrivateLog($"case 2.14");
                                ELogger.Log(ELogger.Level.Error, ex.ToString());
                                IOI.Write("my_ce_err_ench_doc");
                                continue;
                            }

                            try
                            {
                                PrivateLog($"case 2.15");
                                string output = string.Empty;
                                ELogger.Log(ELogger.Level.Trace, $"Writing document");
                                output = JsonConvert.SerializeObject(document);
                                PrivateLog($"case 2.16");
                                ELogger.Log(ELogger.Level.Debug, $"Ench output {output.Length}");
                                ELogger.Log(ELogger.Level.Debug, output);
                                IOI.Write(output);
                                PrivateLog($"case 2.17");
                            }
                            catch (Exception ex)
                            {
                                PrivateLog($"case 2.18");
                                ELogger.Log(ELogger.Level.Error, ex.ToString());
                                IOI.Write("my_ce_err_wr_doc");
                            }
                        }
                    }
                    PrivateLog($"case 2.19");
                    ELogger.Log(ELogger.Level.Trace, $"Finished enchanting");
                }
                else
                {
                    IOI.Write("my_ce_err_arg2");
                }
            }
            else
            {
                IOI.Write("my_ce_err_arg");
            }
            PrivateLog($"case 3");
            // Sent after every command, and after argument errors, whenever Main returns normally;
            // it marks the end of this call's replies.
            IOI.Write("my_ce_ter");
        }
    }
}
