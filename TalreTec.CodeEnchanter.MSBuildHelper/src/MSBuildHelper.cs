/*
 * Looks up the MSBuild tools folder for the current tools version, and derives from
 * MarshalByRefObject so callers in another application domain can use it.
 */
using System;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using TalreTec.CodeEnchanter.Common;

namespace TalreTec.CodeEnchanter.MSBuildHelper
{
    public class MSBuildHelper:MarshalByRefObject, IMSBuildHelper
    {
        public string GetMSBuildPath()
        {
            return ToolLocationHelper.GetPathToBuildTools(ToolLocationHelper.CurrentToolsVersion);
        }
        
        public override string ToString()
        {
           // Printing or logging this object shows that folder path.
           return GetMSBuildPath();
        }
    }
}
