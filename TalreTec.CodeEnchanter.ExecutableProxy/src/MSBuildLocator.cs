using System;
using System.IO;

namespace TalreTec.CodeEnchanter.ExecutableProxy
{
    public class MSBuildLocator
    {
        public static string GetToolsPath()
        {
            string programPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (File.Exists(Path.Combine(programPath, @"Microsoft Visual Studio\2019\Enterprise\MSBuild\Current\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"Microsoft Visual Studio\2019\Enterprise\MSBuild\Current\Bin");
            }
            else if (File.Exists(Path.Combine(programPath, @"Microsoft Visual Studio\2019\Professional\MSBuild\Current\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"Microsoft Visual Studio\2019\Professional\MSBuild\Current\Bin");
            }
            else if (File.Exists(Path.Combine(programPath, @"Microsoft Visual Studio\2019\Community\MSBuild\Current\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"Microsoft Visual Studio\2019\Community\MSBuild\Current\Bin");
            }
            else if (File.Exists(Path.Combine(programPath, @"Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin");
            }
            else if (File.Exists(Path.Combine(programPath, @"Microsoft Visual Studio\2017\Professional\MSBuild\15.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"Microsoft Visual Studio\2017\Professional\MSBuild\15.0\Bin");
            }
            else if (File.Exists(Path.Combine(programPath, @"Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin");
            }
            else if (File.Exists(Path.Combine(programPath, @"MSBuild\14.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"MSBuild\14.0\Bin");
            }
            else if (File.Exists(Path.Combine(programPath, @"MSBuild\12.0\Bin\MSBuild.exe")))
            {
                return Path.Combine(programPath, @"MSBuild\12.0\Bin");
            }
            else
            {
                throw new Exception("Could not locate the tools(MSBuild) path.");
            }
        }
    }
}
