/*
 * Passes each log message, with its level, to every handler subscribed to the static OnLogged
 * event; with no subscriber, the message is dropped.
 */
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

            // Further names of the levels above, as the callers write them.
            ERROR = Error,
            critical = Error,
            WARNING = Warning,
            warning = Warning,
            Info = Standard,
            INFO = Standard,
            notice = Standard,
            Trace = Detail,
            information = Detail,
            Debug = ExtraDetail,
        }
        
        public delegate void OnLoggedDelegate(Level level, string message);
        public static event OnLoggedDelegate OnLogged;

        public static void Log(Level level, string message)
        {
            // Without this check, raising the event with no subscribers would throw
            // NullReferenceException.
            if (OnLogged != null)
                OnLogged(level, message);
        }

        public static bool HasSubscriber { get { return OnLogged != null; } }
    }
}
