using System;
using System.Collections.Generic;
using System.IO;

namespace mp3Manager
{
    public class Directory
    {
        public Directory()
        {
            Files = new HashSet<File>();
            SubDirectories = new HashSet<Directory>();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public long? Parent_id { get; set; }
        public DateTime? Added_date { get; set; }

        public virtual ICollection<File> Files { get; set; }
        public virtual ICollection<Directory> SubDirectories { get; set; }
        public virtual Directory ParentDirectory { get; set; }

        public string FullPath
        {
            get
            {
                // A root directory has no parent, and its Name is the drive or root segment, so a
                // separator is appended.
                if (Parent_id == null)
                {
                    return Name + Path.DirectorySeparatorChar;
                }
                else
                {
                    // Non-root paths come from the shared DirCache when present; otherwise they
                    // are built by walking ParentDirectory recursively and cached under the full
                    // path, so each directory resolves its ancestors only once.
                    var fullPath = mp3ManagerEntities.GetKeyOf(Id);
                    if (string.IsNullOrEmpty(fullPath))
                    {
                        fullPath = Path.Combine(ParentDirectory.FullPath, Name);
                        mp3ManagerEntities.DirCache[fullPath] = this;
                    }
                    return fullPath;
                }
            }
        }
    }
}
