namespace TalreTec.CodeEnchanter.Common
{
    public static class ELogger
    {
        public enum Level
        {
            Error,
            Warning,
            WarningMono,
            Standard,
            Detail,
            ExtraDetail,
            Analytics,
            Document,
        }
        
        public delegate void OnLoggedDelegate(Level level, string message);
        public static event OnLoggedDelegate OnLogged;

        public static void Log(Level level, string message)
        {
            if (OnLogged != null)
                OnLogged(level, message);
        }

        public static bool HasSubscriber { get { return OnLogged != null; } }
    }
}
