/*
 * Holds process-wide settings in one mutable static Instance. Its public fields can be assigned,
 * or the whole Instance replaced. The static read-only properties always read through the current
 * Instance, so replacing it changes every later read.
 */
namespace TalreTec.CodeEnchanter.Common
{
    public class EnchanterOptions
    {
        public static EnchanterOptions Instance = new EnchanterOptions();

        /// <summary>
        /// Defaults: multi-threading, pre- and post-compiling, file logging and redistributable
        /// checks are on; logging everything is off.
        /// </summary>
        public bool _IsMultiThreaded = true;
        public bool _IsPreCompiling = true;
        public bool _IsPostCompiling = true;
        public bool _IsLoggingToFile = true;
        public string _LogFileName = "EnchanterLog.txt";
        public bool _IsLoggingAll = false;
        public bool _IsCheckingRedistributables = true;
		
        public static bool IsMultiThreaded { get { return Instance._IsMultiThreaded; } }
        public static bool IsPreCompiling { get { return Instance._IsPreCompiling; } }
        public static bool IsPostCompiling { get { return Instance._IsPostCompiling; } }
        public static bool IsLoggingToFile { get { return Instance._IsLoggingToFile; } }
        public static string LogFileName { get { return Instance._LogFileName; } }
        public static bool IsLoggingAll { get { return Instance._IsLoggingAll; } }
        public static bool IsCheckingRedistributables { get { return Instance._IsCheckingRedistributables; } }
    }
}
