/*
 * Declares an IManager that looks up virtual button names by name or key code.
 */
namespace TalreTec.CodeEnchanter.Core
{
  public interface IUnityInputManager: IManager
  {
    string GetVirtualButtonWithName(string name);
    string GetVirtualButtonWithKeycode(string keycode);
  }
}
