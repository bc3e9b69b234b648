using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;

namespace WelvoZo
{
    /// <summary>
    /// A place where junk files collect. Each source finds its folders in
    /// GetDirectories; Scan lists the files old enough to go and Clean deletes them.
    /// </summary>
    public abstract class TempFileSource
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(TempFileSource));

        private readonly int cacheAge;
        private readonly List<string> dirs = new List<string>();

        protected TempFileSource(int CacheAge)
        {
            cacheAge = CacheAge;
        }

        public abstract string Name { get; }

        public virtual string Group { get { return "Temporary files"; } }

        /// <summary>File names that are never deleted.</summary>
        protected virtual string[] ProtectedFiles { get { return new string[0]; } }

        /// <summary>Finds the source's folders and hands each to AddDirs.</summary>
        protected abstract void GetDirectories();

        protected void AddDirs(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path) || dirs.Contains(path, StringComparer.OrdinalIgnoreCase))
                return;
            dirs.Add(path);
        }

        /// <summary>The files in the source's folders and their subfolders older than CacheAge days (0: any age).</summary>
        public List<FileInfo> Scan()
        {
            dirs.Clear();
            GetDirectories();

            DateTime cutoff = DateTime.Now.AddDays(-cacheAge);
            string[] keep = ProtectedFiles;
            List<FileInfo> found = new List<FileInfo>();
            foreach (string dir in dirs)
                AddFiles(new DirectoryInfo(dir), cutoff, keep, found);
            return found.GroupBy(f => f.FullName).Select(g => g.First()).ToList();
        }

        private void AddFiles(DirectoryInfo dir, DateTime cutoff, string[] keep, List<FileInfo> found)
        {
            try
            {
                foreach (FileInfo file in dir.GetFiles())
                {
                    if (keep.Contains(file.Name, StringComparer.OrdinalIgnoreCase)) continue;
                    if (cacheAge > 0 && file.LastWriteTime > cutoff) continue;
                    found.Add(file);
                }
                foreach (DirectoryInfo sub in dir.GetDirectories())
                    AddFiles(sub, cutoff, keep, found);
            }
            catch (Exception ex)
            {
                log.Error("Error reading " + dir.FullName + ": " + ex.Message);
            }
        }

        /// <summary>Deletes what Scan finds, skipping a file it can't delete. Returns the bytes freed.</summary>
        public long Clean()
        {
            long freed = 0;
            foreach (FileInfo file in Scan())
            {
                try
                {
                    long size = file.Length;
                    file.Delete();
                    freed += size;
                }
                catch (Exception ex)
                {
                    log.Debug("Skipped " + file.FullName + ": " + ex.Message);
                }
            }
            log.Info(Name + ": freed " + freed + " bytes");
            return freed;
        }
    }
}
