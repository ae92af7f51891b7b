/*
 * Converts the first project of a solution into an SDK-style project, builds it with Buildalyzer
 * and returns the resulting Roslyn workspace. CreateWorkspace reads the project path from a
 * solution-level AnalyzerManager, rewrites the XML through Transform, and saves it next to the
 * original under a temporary name from GetUniqueFilename. A second AnalyzerManager then loads and
 * builds that copy. The copy is deleted afterwards, and the workspace is returned only when the
 * build succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalreTec.CodeEnchanter.Common;
using Buildalyzer;
using Buildalyzer.Construction;
using Buildalyzer.Workspaces;
using Microsoft.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace TalreTec.CodeEnchanter.Executable
{
    public class WorkspaceManagerCore : IWorkspaceManager, IProjectTransformer
    {
        public void Transform(XDocument x)
        {
           // Remove all XML namespaces
            x.Root.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            foreach (var e in x.Descendants())
                e.Name = e.Name.LocalName;

            // Create the new SDK style project XML
            x.Descendants("Project").First().ReplaceAttributes(new XAttribute("Sdk", "Microsoft.NET.Sdk"));
            x.Descendants("TargetFrameworkIdentifier").Remove();
            x.Descendants("TargetFrameworkVersion").Remove();
            x.Descendants("TargetFrameworkProfile").Remove();
            x.Descendants("TargetFramework").Remove();
            x.Descendants("TargetFrameworks").Remove();
            // An attribute-less PropertyGroup is preferred, so that an attribute such as a
            // Condition cannot limit the new TargetFramework; otherwise the first group is used.
            var propertyGroup = x.Descendants("PropertyGroup").Where(d => !d.HasAttributes).FirstOrDefault();
            if (propertyGroup == null)
                propertyGroup = x.Descendants("PropertyGroup").FirstOrDefault();
            // With no PropertyGroup at all, no TargetFramework element is added.
            if (propertyGroup != null)
                propertyGroup.Add(new XElement("TargetFramework", "netcoreapp2.1"));
            // ToList takes a snapshot so that removing elements does not disturb the lazy
            // Descendants enumeration.
            foreach (var containedFile in x.Descendants("Compile").ToList())
                containedFile.Remove();
            var ci = new CultureInfo("en-US");
            // The match ignores case, so "Foo.Targets" also counts. Only the first matching Import
            // is removed.
            var import = x.Descendants("Import").FirstOrDefault(d => d.Attribute("Project") != null && d.Attribute("Project").Value.EndsWith("targets", true, ci));
            if (import != null)
                import.Remove();

            var unityProjectElement = x.Descendants("Project").FirstOrDefault();
            // The Remove globs keep both Assets folders out of the Compile, EmbeddedResource and
            // None items.
            var itemGroup = new XElement("ItemGroup");
            {
                var compile = new XElement("Compile");
                compile.SetAttributeValue("Remove", "Assets/AutoInputManager/**");
                itemGroup.Add(compile);
                compile = new XElement("Compile");
                compile.SetAttributeValue("Remove", "Assets/CodeEnchanter/**");
                itemGroup.Add(compile);
                compile = new XElement("EmbeddedResource");
                compile.SetAttributeValue("Remove", "Assets/AutoInputManager/**");
                itemGroup.Add(compile);
                compile = new XElement("EmbeddedResource");
                compile.SetAttributeValue("Remove", "Assets/CodeEnchanter/**");
                itemGroup.Add(compile);
                compile = new XElement("None");
                compile.SetAttributeValue("Remove", "Assets/AutoInputManager/**");
                itemGroup.Add(compile);
                compile = new XElement("None");
                compile.SetAttributeValue("Remove", "Assets/CodeEnchanter/**");
                itemGroup.Add(compile);
                unityProjectElement.Add(itemGroup);
            }
        }
        private static string GetUniqueFilename(string filename)
        {
            // For example, ".../Game.csproj" becomes ".../Game_CE_TEMP_<hash>.csproj" in the same
            // folder, so relative paths inside the project still resolve.
            var path = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            return string.Format("{0}_CE_TEMP_{1}{2}", path, path.GetHashCode(), Path.GetExtension(filename));
        }
        public Workspace CreateWorkspace(string solutionPath, out string error)
        {
            var sb = new StringBuilder();
            // Every log call appends the whole accumulated Buildalyzer log, so later messages
            // repeat the earlier output.
            var logger = new StringWriter(sb);
            error = null;
            var options = new AnalyzerManagerOptions { LogWriter = logger };
            ELogger.Log(ELogger.Level.Info, "Buildalyzer create 1");
            var solutionManager = new AnalyzerManager(solutionPath, options);
            // Only the first project of the solution is used, and First throws when the solution
            // has none.
            var unityProjectFile = solutionManager.Projects.First().Value.ProjectFile.Path;
            var projectFile = GetUniqueFilename(unityProjectFile);
            ELogger.Log(ELogger.Level.Info, "Buildalyzer create 2 " + sb.ToString());
            var projectXml = XDocument.Load(unityProjectFile);
            Transform(projectXml);
            // The copy is saved before the try block, so a failure at this point leaves no file
            // for the finally block to delete.
            projectXml.Save(projectFile);
            try
            {
                ELogger.Log(ELogger.Level.Info, "Buildalyzer create 3 " + sb.ToString());
                // This manager has no solution path, so it loads the temporary project on its own.
                var manager = new AnalyzerManager(options);
                ELogger.Log(ELogger.Level.Info, "Buildalyzer create 4 " + sb.ToString());
                var analyzer = manager.GetProject(projectFile);
                ELogger.Log(ELogger.Level.Info, "Buildalyzer create 5 " + sb.ToString());
                var workspace = analyzer.GetWorkspace();
                ELogger.Log(ELogger.Level.Info, "Buildalyzer create 6 " + sb.ToString());
                var results = analyzer.Build();
                ELogger.Log(ELogger.Level.Info, "Buildalyzer create 7 " + sb.ToString());
                if (results.OverallSuccess)
                    ELogger.Log(ELogger.Level.Trace, "Buildalyzer success");
                else
                {
                    ELogger.Log(ELogger.Level.Error, "Buildalyzer failure");
                    ELogger.Log(ELogger.Level.Error, sb.ToString());
                    // On a failed build the workspace is disposed and null is returned, with the
                    // message placed in error.
                    error = CommonStrings.ErrorMSWorkspace;
                    workspace.Dispose();
                    workspace = null;
                }
                return workspace;
            }
            finally
            {
                // This runs on success, on build failure and on any exception thrown inside the
                // try block.
                File.Delete(projectFile);
            }
        }
    }
}
