/*
 * Contract for opening a solution path as a Roslyn Workspace, reporting error text through the out
 * parameter.
 */
using Microsoft.CodeAnalysis;

namespace TalreTec.CodeEnchanter.Executable
{
    public interface IWorkspaceManager
    {
        Workspace CreateWorkspace(string solutionPath, out string error);
    }
}
