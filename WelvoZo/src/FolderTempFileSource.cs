using System.Collections.Generic;

namespace WelvoZo
{
    /// <summary>
    /// A temp file source built from an explicit list of folders
    /// (used for the cleanup categories rather than path-discovery sources).
    /// </summary>
    public class FolderTempFileSource : TempFileSource
    {
        private readonly string name;
        private readonly string group;
        private readonly IEnumerable<string> folders;

        public FolderTempFileSource(string Group, string Name, int CacheAge, IEnumerable<string> Folders) : base(CacheAge)
        {
            group = Group;
            name = Name;
            // The sequence is kept rather than copied, so it is enumerated again on every
            // GetDirectories call; a null list throws there, not here.
            folders = Folders;
        }

        public override string Name { get { return name; } }

        public override string Group { get { return group; } }

        protected override void GetDirectories()
        {
            foreach (string folder in folders)
                AddDirs(folder);
        }
    }
}
