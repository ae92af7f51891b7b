/*
 * Contract for a single method that returns an MSBuild path string.
 */
namespace TalreTec.CodeEnchanter.Common
{
    public interface IMSBuildHelper
    {
        string GetMSBuildPath();
    }
}
