/*
 * Marks a manager that an enchanter is handed, such as IUnityInputManager.
 */
namespace TalreTec.CodeEnchanter.Core
{
  public interface IManager
  {
  }
}
