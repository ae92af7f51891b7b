using System;
using System.IO;
using System.Reflection;

namespace TalreTec.CodeEnchanter.ExecutableProxy
{
    /// <summary>
    /// http://stackoverflow.com/questions/660008/appdomain-and-the-appdomainmanager-for-extensible-applications
    /// AppDomain에서 로드해주는 class. 이 class가 AppDomain 내에서 AssemblyName에 해당하는 dll을 LoadFile한 후 Reflection으로 static 함수를 호출해준다
    /// ProxyClass => MarshalByRefObject 인 이유는 AppDomain 등과 같이 AppDomain 사이를 넘나 들때는 MarshalByRefObject 를 상속 받아야 한다고 함
    /// https://docs.microsoft.com/en-us/dotnet/api/system.appdomain
    /// </summary>
    [Serializable]
    public class EnchanterProxy : MarshalByRefObject
    {
        private static string EnchanterDirectory
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }
        /// <summary>
        /// Load a assembly "dll" form a separate location.
        /// </summary>
        private const string domainName = "HolyDomainOfEnchanter";

        /// <summary>
        /// https://stackoverflow.com/questions/39087299/appdomain-createdomain-to-dynamically-load-binaries-fail
        /// </summary>
        private const string subdir = @"lib/net46";

        private static string EnchanterExecutablePath
        {
            get
            {
                return Path.Combine(EnchanterDirectory, @"EnchanterExecutable.dll1");
            }
        }
        private const string ExecutableClassName = "TalreTec.CodeEnchanter.Executable.Program1";

        /// <summary>
        /// Get an instance and a method info of a specific type.
        /// https://stackoverflow.com/questions/6160171/how-to-use-methodinfo-invoke
        /// </summary>
        /// <param name="dll">가져올 assemblyについてどこにあるか을 나타내는 dll</param>
        /// <param name="typename">가져올 type</param>
        /// <param name="method">function</param>
        /// <param name="parameters">function parameters</param>
        /// <returns>function result</returns>
        private object CallMethod(string dll, string typename, string method, object[] parameters)
        {
            Assembly asm = Assembly.LoadFile(dll);
            object obj = asm.CreateInstance(typename);
            MethodInfo info = obj.GetType().GetMethod(method);
            object result = info.Invoke(obj, parameters);
            return result;
        }

        /// <summary>
        /// Get static method info of a specific type.
        /// https://stackoverflow.com/questions/4077987/call-static-method-with-reflection
        /// </summary>
        /// <param name="dll">가져올 assemblyについてどこにあるか을 나타내는 dll</param>
        /// <param name="typename">가져올 type</param>
        /// <param name="method">function</param>
        /// <param name="parameters">function parameters</param>
        /// <returns>function result</returns>
        private object CallStaticMethod(string dll, string typename, string method, object[] parameters)
        {
            Assembly asm = Assembly.LoadFile(dll);
            Type type = asm.GetType(typename);
            MethodInfo methodInfo = type.GetMethod(method);
            object result = methodInfo.Invoke(null, parameters);
            return result;
        }

        /// <summary>
        /// Dynamic call a test function.
        /// </summary>
        /// <param name="method">function</param>
        /// <param name="parameters">function parameters</param>
        /// <returns>function result</returns>
        public static Object Call(string method, params object[] parameters)
        {
            PrivateLogger.Log("Call " + method + " " + parameters.ToString());

            // https://stackoverflow.com/questions/958074/appdomain-assemblyresolve
            AppDomain.CurrentDomain.AssemblyResolve += Domain_AssemblyResolve;
            PrivateLogger.Log("Call AssemblyResolve+");
            PrivateLogger.Log("Call CurrentDomain " + AppDomain.CurrentDomain.ToString());
            PrivateLogger.Log("Call CurrentDomain FriendlyName " + AppDomain.CurrentDomain.FriendlyName);
            PrivateLogger.Log("Call CurrentDomain BaseDirectory " + AppDomain.CurrentDomain.BaseDirectory);

            /// 가져올 assemblyについてどこにあるか을 나타내는 dll
            string dll = EnchanterProxy.EnchanterExecutablePath;
            string appBase = EnchanterProxy.EnchanterDirectory;

            /// 가져올 type
            string typename = EnchanterProxy.ExecutableClassName;

            PrivateLogger.Log("Call dll " + dll);
            PrivateLogger.Log("Call appBase " + appBase);
            PrivateLogger.Log("Call typename " + typename);

            string configFile = CreateConfigurationFile();
            PrivateLogger.Log("Call configFile " + configFile);

            PrivateLogger.Log("Call name " + domainName);
            PrivateLogger.Log("Call subdir " + subdir);
            PrivateLogger.Log("Call appBase " + appBase);
            AppDomainSetup setup = new AppDomainSetup()
            {
                ConfigurationFile = configFile,
                ApplicationName = domainName,
                PrivateBinPath = subdir,
                // https://stackoverflow.com/questions/604234/resetting-appdomain-current-domain-applicationbase-to-load-dll-dynamically
                // -> Directory that will be used by child AppDomain to look for assemblies not in GAC
                ApplicationBase = appBase
            };

            PrivateLogger.Log("Call setup " + setup.ToString());
            PrivateLogger.Log("Call setup ConfigurationFile " + setup.ConfigurationFile);
            PrivateLogger.Log("Call setup ApplicationName " + setup.ApplicationName);
            PrivateLogger.Log("Call setup ApplicationBase " + setup.ApplicationBase);
            PrivateLogger.Log("Call setup PrivateBinPath " + setup.PrivateBinPath);

            PrivateLogger.Log("Call AppDomain.CreateDomain");

            // Create a domain.
            AppDomain domain = AppDomain.CreateDomain(domainName, null, setup);
            PrivateLogger.Log("Call domain " + domain.ToString());
            PrivateLogger.Log("Call domain BaseDirectory " + domain.BaseDirectory);

            PrivateLogger.Log("Call Assembly.GetExecutingAssembly().FullName " + Assembly.GetExecutingAssembly().FullName);
            PrivateLogger.Log("Call Assembly.GetExecutingAssembly().Location " + Assembly.GetExecutingAssembly().Location);
            PrivateLogger.Log("Call typeof(EnchanterProxy).FullName " + typeof(EnchanterProxy).FullName);

            AssemblyName an = AssemblyName.GetAssemblyName(Assembly.GetExecutingAssembly().Location);
            PrivateLogger.Log("Call an " + an.ToString());
            object invokeResult = domain.CreateInstanceAndUnwrap(an.FullName, typeof(EnchanterProxy).FullName);

            PrivateLogger.Log("Call proxy1 " + (invokeResult == null ? "NULL" : invokeResult.ToString()));
            PrivateLogger.Log("Call proxy1.Type " + (invokeResult == null ? "NULL" : invokeResult.GetType().ToString()));

            EnchanterProxy proxy = invokeResult as EnchanterProxy;
            PrivateLogger.Log("Call proxy " + (proxy == null ? "NULL" : proxy.ToString()));

            object result = proxy.CallStaticMethod(dll, typename, method, parameters);
            PrivateLogger.Log("Call CallStaticMethod " + (result == null ? "NULL" : result.ToString()));

            // Unload the AppDomain
            AppDomain.Unload(domain);
            PrivateLogger.Log("Call AppDomain.Unload");

            // https://stackoverflow.com/questions/958074/appdomain-assemblyresolve
            AppDomain.CurrentDomain.AssemblyResolve -= Domain_AssemblyResolve;
            PrivateLogger.Log("Call AssemblyResolve-");
            return result;
        }

        /// <summary>
        /// https://stackoverflow.com/questions/958074/appdomain-assemblyresolve
        /// </summary>
        private static Assembly Domain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            PrivateLogger.Log("Domain_AssemblyResolve args.Name " + args.Name);
            Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            PrivateLogger.Log("Domain_AssemblyResolve loadedAssemblies.Length " + loadedAssemblies.Length);
            PrivateLogger.Log("Domain_AssemblyResolve File.Exists(args.Name) " + File.Exists(args.Name));
            foreach (Assembly loadedAssembly in loadedAssemblies)
            {
                PrivateLogger.Log("Domain_AssemblyResolve loadedAssembly " + loadedAssembly.FullName);
                if (loadedAssembly.FullName == args.Name)
                {
                    PrivateLogger.Log("Domain_AssemblyResolve return " + args.Name);
                    return loadedAssembly;
                }
            }

            string location = Assembly.GetExecutingAssembly().Location;
            PrivateLogger.Log("Domain_AssemblyResolve location " + location);
            string directory = System.IO.Path.GetDirectoryName(location);
            PrivateLogger.Log("Domain_AssemblyResolve directory " + directory);

            PrivateLogger.Log("Domain_AssemblyResolve return NULL");
            return null;
        }

        private static string CreateConfigurationFile()
        {
            PrivateLogger.Log("CreateConfigurationFile");

            string msbuildPath = MSBuildLocator.GetToolsPath();
            PrivateLogger.Log("CreateConfigurationFile msbuildPath " + msbuildPath);
            string enchanterPath = EnchanterDirectory;
            PrivateLogger.Log("CreateConfigurationFile enchanterPath " + enchanterPath);
            string tempPath = Path.GetTempPath();
            PrivateLogger.Log("CreateConfigurationFile tempPath " + tempPath);
            string configPath = Path.Combine(tempPath, "EnchanterApp.config");
            PrivateLogger.Log("CreateConfigurationFile configPath " + configPath);

            string languageServicesPath = msbuildPath + "\\..\\..\\..\\Common7\\IDE\\CommonExtensions\\Microsoft\\ManagedLanguages\\VBCSharp\\LanguageServices";
            PrivateLogger.Log("CreateConfigurationFile languageServicesPath " + languageServicesPath);
            
            string[] dllPaths = new string[]
            {
                msbuildPath,
                languageServicesPath,
                Path.Combine(msbuildPath, "Roslyn"),
                Path.Combine(enchanterPath, subdir),
                enchanterPath
            };
            PrivateLogger.Log("CreateConfigurationFile dllPaths " + dllPaths);
            ConfigurationGenerator gen = new ConfigurationGenerator();
            PrivateLogger.Log("CreateConfigurationFile gen " + gen.ToString());
            gen.Generate(configPath, dllPaths);
            PrivateLogger.Log("CreateConfigurationFile generated");

            return configPath;
        }

        public static int ProcessHelloWorld(string arg)
        {
            return (int)(Call("ProcessHelloWorld", new object[] { arg }));
        }

        public static int HelloWorld(string arg)
        {
            return (int)(Call("HelloWorld", new object[] { arg }));
        }

        public static int TestYo(string enchanterPath)
        {
            return (int)(Call("TestYo", new object[] { enchanterPath }));
        }

        public static int TestHo(string solutionPathPLUSenchanterPath)
        {
            return (int)(Call("TestHo", new object[] { solutionPathPLUSenchanterPath }));
        }

        public static int ProcessCLR(string arg)
        {
            PrivateLogger.Log("ProcessCLR " + arg);
            return (int)(Call("ProcessCLR", new object[] { arg }));
        }

        public static void ExecuteMain(string argument, string solutionPath, string enchanterPath, long bufferInPtr, long bufferOutPtr)
        {
            string pluginsPath = Path.Combine(enchanterPath, "Plugins");
            Call("ExecuteMain", new object[] { argument, solutionPath, enchanterPath, bufferInPtr, bufferOutPtr });
        }

        public static void Main(string[] args)
        {
            PrivateLogger.Log("Main " + args.ToString());
            Call("Main", new object[] { args });
        }

    }
}
