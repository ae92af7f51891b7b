/*
 * Replacement for the Buildalyzer.Workspaces package (the registry serves Buildalyzer 9.0.0 but
 * not this package) and for IProjectTransformer, which Buildalyzer 9 no longer has. GetWorkspace
 * builds the project with the served Buildalyzer and loads the build result into an AdhocWorkspace.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace Buildalyzer
{
    public interface IProjectTransformer
    {
        void Transform(XDocument projectDocument);
    }
}

namespace Buildalyzer.Workspaces
{
    public static class ProjectAnalyzerExtensions
    {
        public static Workspace GetWorkspace(this IProjectAnalyzer analyzer)
        {
            var workspace = new AdhocWorkspace();
            var result = analyzer.Build().First();
            // The build's AssemblyName, not the (temporary) project file's name, names the project.
            var name = result.GetProperty("AssemblyName") ?? Path.GetFileNameWithoutExtension(analyzer.ProjectFile.Path);
            var projectId = ProjectId.CreateNewId();
            var documents = result.SourceFiles.Where(File.Exists).Select(file => DocumentInfo.Create(
                DocumentId.CreateNewId(projectId), Path.GetFileName(file), filePath: file,
                loader: TextLoader.From(TextAndVersion.Create(SourceText.From(File.ReadAllText(file)), VersionStamp.Create(), file))));
            var references = result.References.Where(File.Exists).Select(r => MetadataReference.CreateFromFile(r));
            workspace.AddProject(Microsoft.CodeAnalysis.ProjectInfo.Create(projectId, VersionStamp.Create(), name, name, LanguageNames.CSharp,
                filePath: analyzer.ProjectFile.Path, documents: documents, metadataReferences: references,
                compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)));
            return workspace;
        }
    }
}
