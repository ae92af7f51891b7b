using System.Collections.Generic;

namespace TalreTec.CodeEnchanter.Common
{
    /// <summary>
    /// This is a mereal storage and serves to send data between
    /// CodeEnchanter.dll and CodeEnchantr.exe(or CodeEnchanter Host).
	/// 
	/// This class is serializable!
    /// </summary>
    [System.Serializable]
    public class MySolution
    {
        public string path;
        public List<MyProject> Projects = new List<MyProject>();

        public int GetDocumentCount()
        {
            var count = 0;
            foreach (var p in Projects)
                count += p.Documents.Count;
            return count;
        }

        public int GetSelectedDocumentCount()
        {
            var count = 0;
            foreach (var p in Projects)
            {
                foreach (var d in p.Documents)
                {
                    foreach(var e in d.Enchanters)
                    {
                        if (e.Count >= 0)
                        {
                            count++;
                            break;
                        }
                    }
                }
            }

            return count;
        }

        bool HasEnchanter(MyEnchanter e)
        {
            foreach (var p in Projects)
            {
                foreach (var d in p.Documents)
                {
                    foreach(var de in d.Enchanters)
                    {
                        if (de.Name == e.Name && de.Count >= 0)
                            return true;
                    }
                }
            }

            return false;
        }

        public int GetSelectedEnchanterCount(List<MyEnchanter> enchanters)
        {
            var count = 0;
            foreach (MyEnchanter e in enchanters)
            {
                if (HasEnchanter(e))
                    count++;
            }

            return count;
        }
    }

    /// <summary>
    /// This is a mereal storage and serves to send data between
    /// CodeEnchanter.dll and CodeEnchantr.exe(or CodeEnchanter Host).
    /// </summary>
    [System.Serializable]
    public class MyProject
    {
        public string Name;
        public string Folders;
        public string Id;
        public List<MyDocument> Documents = new List<MyDocument>();
    }

    /// <summary>
    /// This is a mereal storage and serves to send data between
    /// CodeEnchanter.dll and CodeEnchantr.exe(or CodeEnchanter Host).
    /// </summary>
    [System.Serializable]
    public class MyDocument
    {
        public string Name;
        public string Folders;
        public string ProjectName;
        public List<MyEnchanter> Enchanters = new List<MyEnchanter>();
    }
}
