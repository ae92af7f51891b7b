/*
 * Resolves assembly loads the runtime could not satisfy, through three AssemblyResolve handlers
 * that share the two folders set by Initialize. Each handler turns the requested display name into
 * a file name and tries the MSBuild folder first, then a folder under this assembly's own
 * directory. If neither holds the file, it loads by simple name with itself unsubscribed, via
 * LoadWithoutHandler. CurrentDomain_AssemblyResolve and the _ORJ variant act only on names in
 * assemblyNames, while _OLD acts on any name. _ORJ and _OLD then copy the version and public key
 * token of whatever the simple-name load found onto the request and load that, so a request for
 * one version is met by the version that is present.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TalreTec.CodeEnchanter.Executable
{
    public static class AssemblyResolver123
    {
        /// <summary>
        /// Folder searched after MSBuildPath, taken relative to this assembly's directory; if it is
        /// rooted, Path.Combine drops that directory and uses it as given.
        /// </summary>
        static string ProbingPrivatePath;
        /// <summary>
        /// Searched first; the main and _OLD handlers also try its Roslyn subfolder.
        /// </summary>
        static string MSBuildPath;
        /// <summary>
        /// Only stores the paths. A null or empty value makes every handler skip that folder, so
        /// before this runs the handlers fall straight through to the simple-name load.
        /// </summary>
        public static void Initialize(string probingPath, string msBuildPath)
        {
            ProbingPrivatePath = probingPath;
            MSBuildPath = msBuildPath;
        }

        /// <summary>
        /// Simple names the filtered handlers act on. Contains compares exactly and
        /// case-sensitively, and the repeated entries change nothing.
        /// </summary>
        static string[] assemblyNames = new string[] {

            "Microsoft.Extensions.Logging.Abstractions",
            "Microsoft.Build",
            "Microsoft.Build.Framework",
            "Microsoft.Build.Tasks.Core",
            "Microsoft.Build.Utilities.Core",
            "System.Collections.Immutable",
            "FileSystem",
            "FileSystem.Primitives",
            "System.Security.Cryptography.Primitives",
            "Compression",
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
            "Metadata",
            "System.Composition.AttributedModel",
            "System.Composition.Runtime",
            "System.Composition.TypedParts",
            "System.Composition.Hosting",
            "System.ValueTuple",
            "System.Collections.Immutable",
            "Compression",
            "System.ValueTuple",
            "Metadata",
            "System.Security.Cryptography.Algorithms",
            "System.Text.Encoding.CodePages",
            "System.Composition.AttributedModel",
            "System.Composition.Runtime",
            "System.Composition.TypedParts",
            "System.Composition.Hosting",
            "System.Threading.Tasks.Dataflow",
            "System.Xml.XPath.XDocument",
        };





        static void PrivateLog(string s)
        {
        }

        // Loads by simple name with the handler taken off, so that an absent assembly fails
        // instead of raising the same handler again until the stack overflows.
        public static Assembly LoadWithoutHandler(ResolveEventHandler handler, string name)
        {
            AppDomain.CurrentDomain.AssemblyResolve -= handler;
            try
            {
                return Assembly.Load(name);
            }
            finally
            {
                // Runs even when Load throws, so the handler is subscribed again after a failure.
                // It is added here even if it was not subscribed before the call.
                AppDomain.CurrentDomain.AssemblyResolve += handler;
            }
        }

        /// <summary>
        /// Formats each token byte as two lowercase hex digits, so an 8-byte token gives 16
        /// characters and a byte of 10 gives "0a". A missing or empty token gives the literal
        /// "null", the display-name form for an assembly without a strong name.
        /// </summary>
        static string GetPublicKeyTokenFromAssembly(Assembly assembly)
        {
            byte[] token = assembly.GetName().GetPublicKeyToken();

            if (token == null || token.Length == 0)
                return "null";

            string PublicKeyToken = String.Empty;
            for (int i = 0; i < token.GetLength(0); i++)
                PublicKeyToken += String.Format("{0:x2}", token[i]);

            return PublicKeyToken;
        }

        /// <summary>
        /// Same order as the main handler, but without the Roslyn folder and without a catch, so a
        /// failed load throws out of the handler.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve_ORJ(object sender, ResolveEventArgs args)
        {
            PrivateLog("handler1: " + args.Name);

            AssemblyName assemblyName = new AssemblyName(args.Name);

           
            


            // Returning null tells the runtime this handler has no answer for the name.
            if (!(assemblyNames.Contains(assemblyName.Name)))
            {
                return null;
            }

            PrivateLog("handler1.1: " + assemblyName.ToString());
            PrivateLog("handler1.2: " + assemblyName.Version?.ToString());
            PrivateLog("handler2: " + assemblyName.Name);


            if (!string.IsNullOrEmpty(MSBuildPath))
            {
                string dllName = args.Name.Split(',')[0] + ".dll".ToLower();
                string path = Path.Combine(MSBuildPath, dllName);

                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }

            if (!string.IsNullOrEmpty(ProbingPrivatePath))
            {
                // Uses this assembly's own folder as the base, not the process's current
                // directory.
                string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string dllName = args.Name.Split(',')[0] + ".dll".ToLower();
                string fileName = Path.Combine(currentDirectory, ProbingPrivatePath, dllName);

                if (File.Exists(fileName))
                {
                    return Assembly.LoadFrom(fileName);
                }
            }

            
            // Whatever version the runtime finds by simple name becomes the answer, whichever
            // version was requested.
            var loadedAssembly = LoadWithoutHandler(CurrentDomain_AssemblyResolve_ORJ, assemblyName.Name);
            Version? newVersion = loadedAssembly.GetName().Version;
            string PublicKeyToken = GetPublicKeyTokenFromAssembly(loadedAssembly);

            assemblyName.Version = newVersion;
            // The hex string is parsed back into bytes through a display name; "null" yields an
            // empty token, which matches an unsigned assembly.
            assemblyName.SetPublicKeyToken(new AssemblyName("x, PublicKeyToken=" + PublicKeyToken).GetPublicKeyToken());
            // Fixes the culture to invariant, so a request for a satellite culture still resolves
            // to the neutral assembly.
            assemblyName.CultureInfo = CultureInfo.InvariantCulture;
            PrivateLog("handler3: " + assemblyName.Name);
            Assembly resolvedAssembly = Assembly.Load(assemblyName);
            PrivateLog("handler4: " + resolvedAssembly.FullName);


            return resolvedAssembly;
            
        }

        /// <summary>
        /// Unlike the other two handlers, it has no name filter, so it acts on every failed lookup
        /// in the domain.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve_OLD(object sender, ResolveEventArgs args)
        {
            PrivateLog("handler1: " + args.Name);

            AssemblyName assemblyName = new AssemblyName(args.Name);

            PrivateLog("handler1.1: " + assemblyName.ToString());
            PrivateLog("handler1.2: " + assemblyName.Version?.ToString());
            PrivateLog("handler2: " + assemblyName.Name);


            if (!string.IsNullOrEmpty(MSBuildPath))
            {
                string dllName = args.Name.Split(',')[0] + ".dll".ToLower();
                string path = Path.Combine(MSBuildPath, dllName);

                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
                // Roslyn subfolder of the MSBuild folder, tried only when the file is absent from
                // the folder itself.
                path = Path.Combine(MSBuildPath, "Roslyn", dllName);
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }

            if (!string.IsNullOrEmpty(ProbingPrivatePath))
            {
                string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string dllName = args.Name.Split(',')[0] + ".dll".ToLower();
                string fileName = Path.Combine(currentDirectory, ProbingPrivatePath, dllName);

                if (File.Exists(fileName))
                {
                    return Assembly.LoadFrom(fileName);
                }
            }




            // Passes itself so that it is the handler taken off during the fallback load.
            var loadedAssembly = LoadWithoutHandler(CurrentDomain_AssemblyResolve_OLD, assemblyName.Name);
            Version? newVersion = loadedAssembly.GetName().Version;
            string PublicKeyToken = GetPublicKeyTokenFromAssembly(loadedAssembly);

            assemblyName.Version = newVersion;
            assemblyName.SetPublicKeyToken(new AssemblyName("x, PublicKeyToken=" + PublicKeyToken).GetPublicKeyToken());
            assemblyName.CultureInfo = CultureInfo.InvariantCulture;
            PrivateLog("handler3: " + assemblyName.Name);
            Assembly resolvedAssembly = Assembly.Load(assemblyName);
            PrivateLog("handler4: " + resolvedAssembly.FullName);


            return resolvedAssembly;

        }

        /// <summary>
        /// Filters by assemblyNames and loads the exact file path with LoadFile. Its fallback
        /// returns the simple-name load as is, without rewriting version or token.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            PrivateLog("handler1: " + args.Name);

            AssemblyName assemblyName = new AssemblyName(args.Name);
            if (!assemblyNames.Contains(assemblyName.Name))
            {
                return null;
            }

            PrivateLog("handler1.1: " + assemblyName.ToString());
            PrivateLog("handler1.2: " + assemblyName.Version?.ToString());
            PrivateLog("handler2: " + assemblyName.Name);

            // Any exception from the path checks or loads is caught and turned into null, so the
            // runtime reports the assembly as not found instead of seeing this handler's error.
            try
            {
                if (!string.IsNullOrEmpty(MSBuildPath))
                {
                    string dllName = args.Name.Split(',')[0] + ".dll".ToLower();
                    string path = Path.Combine(MSBuildPath, dllName);

                    if (File.Exists(path))
                    {
                        return Assembly.LoadFile(path);
                    }
                    path = Path.Combine(MSBuildPath, "Roslyn", dllName);
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFile(path);
                    }

                }

                if (!string.IsNullOrEmpty(ProbingPrivatePath))
                {
                    string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string dllName = args.Name.Split(',')[0] + ".dll".ToLower();
                    string fileName = Path.Combine(currentDirectory, ProbingPrivatePath, dllName);

                    if (File.Exists(fileName))
                    {
                        return Assembly.LoadFile(fileName);
                    }
                }



                if (!(assemblyNames.Contains(assemblyName.Name)))
                {
                    return null;
                }
                // The name list was already checked on entry, so this line runs for any listed
                // name that neither folder held.
                return LoadWithoutHandler(CurrentDomain_AssemblyResolve, assemblyName.Name);


            }
            catch
            {
                return null;
            }


        }
    }

}
