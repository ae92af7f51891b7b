/*
 * Stand-in for the editor plug-in's hosting part. Usage: UnityHost <init|sol|ench> <solution.sln>
 * <plug-in folder>. It allocates the two buffers, starts the executable on a thread and talks IOI
 * with it until my_ce_ter, printing each message. For ench it first runs init and sol as the editor
 * does, then answers each my_ce_it with the next document, carrying every enchanter, and my_ce_end.
 * On .NET the executable is ExecutableApp's Main2; under Mono (net472) it is EnchanterProxy's
 * ProcessCLR, and there `hello`, `main <arguments>` (EnchanterProxy.Main, console mode) and
 * `msbuild` (MSBuildHelper in an AppDomain of its own) also run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using TalreTec.CodeEnchanter.Common;

namespace UnityHost
{
    public static class Program
    {
        static Program()
        {
            // Subscribed before the executable starts, so it logs here instead of over IOI.
            ELogger.OnLogged += (level, message) => Console.WriteLine(level + ": " + message);
        }

        public static void Main(string[] args)
        {
            string command = args[0], solutionPath = args.ElementAtOrDefault(1) ?? "", enchanterPath = args.ElementAtOrDefault(2) ?? "";
#if NETFRAMEWORK
            if (command == "hello")
            {
                TalreTec.CodeEnchanter.ExecutableProxy.EnchanterProxy.ProcessHelloWorld(string.Join(CommonStrings.ArgumentSeperator, 0, 0, command, solutionPath, enchanterPath));
                return;
            }
            if (command == "main")
            {
                TalreTec.CodeEnchanter.ExecutableProxy.EnchanterProxy.Main(args.Skip(1).ToArray());
                return;
            }
            if (command == "msbuild")
            {
                var domain = AppDomain.CreateDomain("MSBuildHelper");
                var helper = (IMSBuildHelper)domain.CreateInstanceFromAndUnwrap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalreTec.CodeEnchanter.MSBuildHelper.dll"), "TalreTec.CodeEnchanter.MSBuildHelper.MSBuildHelper");
                Console.WriteLine(helper.GetMSBuildPath());
                AppDomain.Unload(domain);
                return;
            }
#endif
            if (command != "ench")
            {
                Run(command, solutionPath, enchanterPath);
                return;
            }
            var list = JsonConvert.DeserializeObject<MyEnchanterList>(Run("init", solutionPath, enchanterPath).First(m => m.StartsWith("{")));
            var solutionJson = Run("sol", solutionPath, enchanterPath).FirstOrDefault(m => m.StartsWith("{"));
            if (solutionJson == null)
                return; // sol answered an error, printed above
            var solution = JsonConvert.DeserializeObject<MySolution>(solutionJson);
            var documents = new Queue<MyDocument>(solution.Projects.SelectMany(p => p.Documents));
            foreach (var document in documents)
                document.Enchanters = list.Enchanters.Select(e => new MyEnchanter { Name = e.Name, Tooltip = e.Tooltip }).ToList();
            Console.WriteLine("Documents " + solution.GetDocumentCount() + ", selected documents " + solution.GetSelectedDocumentCount()
                + ", selected enchanters " + solution.GetSelectedEnchanterCount(list.Enchanters));
            Run("ench", solutionPath, enchanterPath, () => documents.Count > 0 ? JsonConvert.SerializeObject(documents.Dequeue()) : CommonStrings.EndEnchantString);
        }

        /// <summary>
        /// Runs one command and returns the messages it wrote; next answers each my_ce_it.
        /// </summary>
        public static List<string> Run(string command, string solutionPath, string enchanterPath, Func<string> next = null)
        {
            IntPtr bufferIn = Marshal.AllocHGlobal(IOI.PtrSize), bufferOut = Marshal.AllocHGlobal(IOI.PtrSize);
            Marshal.WriteByte(bufferIn, 0, 0);
            Marshal.WriteByte(bufferOut, 0, 0);
            string arg = string.Join(CommonStrings.ArgumentSeperator, (long)bufferIn, (long)bufferOut, "my_ce_" + command, solutionPath, enchanterPath);
#if NETFRAMEWORK
            var thread = new Thread(() => TalreTec.CodeEnchanter.ExecutableProxy.EnchanterProxy.ProcessCLR(arg));
#else
            var thread = new Thread(() => TalreTec.CodeEnchanter.ExecutableApp.Program.Main2(arg));
#endif
            thread.Start();
            var reader = new MYReader(bufferOut);
            var writer = new MYWriter(bufferIn);
            var messages = new List<string>();
            string message;
            do
            {
                message = IOI.Read(reader, writer);
                Console.WriteLine(message);
                messages.Add(message);
                if (message == CommonStrings.EnchantIterate)
                    IOI.Write(next(), reader, writer);
            } while (message != CommonStrings.Terminate);
            thread.Join();
            Marshal.FreeHGlobal(bufferIn);
            Marshal.FreeHGlobal(bufferOut);
            return messages;
        }
    }
}
