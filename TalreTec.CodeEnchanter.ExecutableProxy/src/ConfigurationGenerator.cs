using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace TalreTec.CodeEnchanter.ExecutableProxy
{
    public class ConfigurationGenerator
    {
        private static string GetPublicKeyTokenFromAssemblyName(AssemblyName assemblyName)
        {
            byte[] pk = assemblyName.GetPublicKeyToken();
            if (pk == null || pk.Length == 0)
            {
                return "null";
            }
            string result = string.Empty;
            for (int n = 0; n < pk.GetLength(0); n++)
            {
                result += string.Format("{0:x2}", pk[n]);
            }

            return result;
        }

        private HashSet<string> assemblies = new HashSet<string>();

        private void GetAssemblies(string directory, StreamWriter writer)
        {
            DirectoryInfo di = new DirectoryInfo(directory);
            if (!di.Exists)
            {
                return;
            }

            FileInfo[] fileInfo = di.GetFiles("*.dll");
            FileInfo[] fileInfo1 = di.GetFiles("*.dll1");
            foreach (FileInfo fi in fileInfo.Concat(fileInfo1))
            {
                try
                {
                    string fullName = fi.FullName;

                    AssemblyName an = AssemblyName.GetAssemblyName(fullName);
                    string name = an.Name;
                    string version = an.Version.ToString();
                    string publicKeyToken = GetPublicKeyTokenFromAssemblyName(an);
                    // "Microsoft.VisualStudio.CodeSense, Version=17.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a" => "neutral"
                    // "System.Text.RegularExpressions, Version=4.2.7.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51" => ""
                    string culture = an.CultureName;
                    if (string.IsNullOrEmpty(culture))
                    {
                        culture = "neutral";
                    }

                    if (assemblies.Contains(name))
                    {
                        continue;
                    }

                    if (!name.Contains("Enchanter") && publicKeyToken == "None")
                    {
                        continue;
                    }
                    assemblies.Add(name);

                    writer.WriteLine("<dependentAssembly>");
                    writer.WriteLine("<assemblyIdentity name = \"" + name + "\" publicKeyToken = \"" + publicKeyToken + "\" culture = \"" + culture + "\"/>");
                    writer.WriteLine("<bindingRedirect oldVersion = \"0.0.0.0-100.100.100.100\" newVersion = \"" + version + "\" />");
                    writer.WriteLine("<codeBase version = \"" + version + "\" href = \"" + fullName + "\" />");
                    writer.WriteLine("</dependentAssembly>");
                }
                catch (Exception)
                {
                    ;
                }
            }
        }

        public void Generate(string configFile, string[] paths)
        {
            assemblies.Clear();

            File.WriteAllText(configFile, "");
            StreamWriter writer = File.AppendText(configFile);
            writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            writer.WriteLine("<configuration>");
            writer.WriteLine("<runtime>");
            writer.WriteLine("<assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">");

            foreach (string path in paths)
            {
                GetAssemblies(path, writer);
            }

            writer.WriteLine("</assemblyBinding>");
            writer.WriteLine("</runtime>");
            writer.WriteLine("</configuration>");
            writer.Close();
        }
    }
}
