/*
 * Sets static state on Executable.Program (probing path, assembly-resolve handler, workspace
 * manager), then runs ProcessCLR with one argument. Main reads that argument from the command
 * line, while Main2 takes it directly and returns ProcessCLR's result.
 */
using System;
using System.Runtime.Loader;

namespace TalreTec.CodeEnchanter.ExecutableApp
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // With no arguments, an empty string is passed on rather than indexing past the end.
            string arg = args.Length > 0 ? args[0] : "";

            TalreTec.CodeEnchanter.Executable.Program.ProbingPrivatePath = "lib/netstandard2.0";
            // Removing before adding keeps the handler registered once, even if both entry points
            // run in one process.
            AppDomain.CurrentDomain.AssemblyResolve -= TalreTec.CodeEnchanter.Executable.Program.CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += TalreTec.CodeEnchanter.Executable.Program.CurrentDomain_AssemblyResolve;

            Executable.Program.workspaceManager = new Executable.WorkspaceManagerCore();

            TalreTec.CodeEnchanter.Executable.Program.ProcessCLR(arg);
        }

        public static int Main2(string arg)
        {
            TalreTec.CodeEnchanter.Executable.Program.ProbingPrivatePath = "lib/netstandard2.0";
            AppDomain.CurrentDomain.AssemblyResolve -= TalreTec.CodeEnchanter.Executable.Program.CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += TalreTec.CodeEnchanter.Executable.Program.CurrentDomain_AssemblyResolve;

            Executable.Program.workspaceManager = new Executable.WorkspaceManagerCore();

            return TalreTec.CodeEnchanter.Executable.Program.ProcessCLR(arg);
        }
    }
}
