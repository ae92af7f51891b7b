/*
 * Stand-in for Unity's UnityEngine.dll, with only what the sample project and the rewritten code
 * call. The engine is not rebuilt: no key or button is ever pressed here.
 */
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    // Unity's numeric values.
    public enum KeyCode
    {
        Escape = 27,
        Space = 32,
        LeftControl = 306,
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) { return false; }
        public static bool GetKey(string name) { return false; }
        public static bool GetKeyDown(KeyCode key) { return false; }
        public static bool GetKeyDown(string name) { return false; }
        public static bool GetKeyUp(KeyCode key) { return false; }
        public static bool GetKeyUp(string name) { return false; }
        public static bool GetButton(string buttonName) { return false; }
        public static bool GetButtonDown(string buttonName) { return false; }
        public static bool GetButtonUp(string buttonName) { return false; }
    }
}
