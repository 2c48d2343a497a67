/*
 * Entity Framework context over directories, files, lists, their file mappings and tags, with
 * helpers that resolve absolute paths into chains of Directory rows and the files within them.
 * Paths are split on the directory separator and matched one segment at a time, starting from a
 * root row with no parent. Each resolved full path is stored in a static cache that every instance
 * shares. The Add variants create missing rows and save after each insert so the new Id is
 * available for the next row, while playlist cloning and pruning of empty directories run raw SQL.
 */
namespace mp3Manager
{
    using BBCSharp;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public partial class mp3ManagerEntities : DbContext
    {
        /// <summary>
        /// The model and connection come from the configuration entry named mp3ManagerEntities, and
        /// OnModelCreating throws so that no code-first model is ever built.
        /// </summary>
        public mp3ManagerEntities()
            : base("name=mp3ManagerEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<Directory> Directories { get; set; }
        public virtual DbSet<File_list_map> File_list_map { get; set; }
        public virtual DbSet<File> Files { get; set; }
        public virtual DbSet<List> Lists { get; set; }
        public virtual DbSet<Tag> Tags { get; set; }

        /// <summary>
        /// After a concurrency conflict, the conflicting entries are reloaded, then the method
        /// waits one second and retries. Failures with count 0 and 1 are caught, so a third failure
        /// propagates: at most three saves are attempted. Other exceptions pass straight through.
        /// </summary>
        public override int SaveChanges()
        {
            int count = 0;
            while (true) {
                try {
                    return base.SaveChanges();
                } catch (DbUpdateConcurrencyException e) when (count < 2) {
                    Alerts.Debug(e);
                    foreach (var entry in e.Entries) {
                        entry.Reload();
                    }
                }
                Thread.Sleep(1000);
                count++;
            }
        }

        /// <summary>
        /// Maps absolute path strings to resolved Directory entities. Because it is static, it is
        /// shared across all context instances, and only successful lookups are stored in it.
        /// </summary>
        static readonly Dictionary<string, Directory> dirCache = new Dictionary<string, Directory>();

        public static Dictionary<string, Directory> DirCache => dirCache;

        public static void ClearDirCache() => dirCache.Clear();

        /// <summary>
        /// Reverse lookup of a cached path by directory Id. When several paths map to the same Id,
        /// all of them are removed from the cache and null is returned, just as when nothing
        /// matches.
        /// </summary>
        public static string GetKeyOf(long dirId)
        {
            var keys = dirCache.Where(x => x.Value.Id == dirId).Select(x => x.Key).ToArray();
            switch (keys.Length) {
                case 0:
                    return null;
                case 1:
                    return keys[0];
                default:
                    foreach (var key in keys) {
                        dirCache.Remove(key);
                    }
                    return null;
            }
        }

        public Directory FindDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                throw new ArgumentException("Path can not be empty");
            }
            if (!Path.IsPathRooted(path)) {
                throw new ArgumentException("Must be absolute path: " + path);
            }
            return NoVerifFindDir(path);
        }

        /// <summary>
        /// Example: on Windows, "C:\Music\Rock" splits into "C:", "Music" and "Rock". "C:" must
        /// match a row with a null Parent_id, and each later part must match a child of the
        /// previous match. A miss is not cached, so the same path is queried again on the next
        /// call.
        /// </summary>
        Directory NoVerifFindDir(string path)
        {
            if (dirCache.ContainsKey(path)) {
                return dirCache[path];
            }
            Directory found = null;
            var strDirs = path.Split(new[] { Path.DirectorySeparatorChar });
            for (int i = 0; i < strDirs.Length; i++) {
                string strDir = strDirs[i];
                var d = found == null ? Directories.Where(x => x.Name == strDir && x.Parent_id == null).SingleOrDefault() :
                    Directories.Where(x => x.Name == strDir && x.Parent_id == found.Id).SingleOrDefault();
                if (d == null) {
                    return null;
                }
                found = d;
            }
            dirCache[path] = found;
            return found;
        }

        /// <summary>
        /// Depth-first: each child Id is followed by all of its descendants, with one query per
        /// directory.
        /// </summary>
        IEnumerable<long> RecursiveGetSubdirIds(long dirId)
        {
            var srcDirIds = new List<long>();
            foreach (long subdir in Directories.Where(x => x.Parent_id == dirId).Select(x => x.Id)) {
                srcDirIds.Add(subdir);
                srcDirIds.AddRange(RecursiveGetSubdirIds(subdir));
            }
            return srcDirIds;
        }

        /// <summary>
        /// Returns the directory's own Id first, then all of its descendants, or null when the path
        /// is not in the database.
        /// </summary>
        public List<long> GetSubdirIds(string path)
        {
            var dir = FindDirectory(path);
            if (dir == null) {
                return null;
            }
            var lst = new List<long> { dir.Id };
            lst.AddRange(RecursiveGetSubdirIds(dir.Id));
            return lst;
        }

        /// <summary>
        /// Resolves the parent directory through the cache, then the file by directory Id and name.
        /// Nothing is added, and files themselves are not cached.
        /// </summary>
        public File FindFile(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                throw new ArgumentException("Path can not be empty");
            }
            if (!Path.IsPathRooted(path)) {
                throw new ArgumentException("Must be absolute path: " + path);
            }
            var dir = NoVerifFindDir(Path.GetDirectoryName(path));
            if (dir == null) {
                return null;
            }
            var name = Path.GetFileName(path);
            return Files.Where(f => f.Directory_id == dir.Id && f.Name == name).SingleOrDefault();
        }

        public Directory FindOrAddDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                throw new ArgumentException("Path can not be empty");
            }
            if (!Path.IsPathRooted(path)) {
                throw new ArgumentException("Must be absolute path: " + path);
            }
            if (dirCache.ContainsKey(path)) {
                return dirCache[path];
            }
            var pathParts = path.Split(new[] { Path.DirectorySeparatorChar });
            Directory fndOrNew = null;
            int ix;
            // ix stops at the first segment that has no row, or at pathParts.Length when the whole
            // path already exists.
            for (ix = 0; ix < pathParts.Length; ix++) {
                string ppi = pathParts[ix];
                Directory fnd = fndOrNew != null
                                ? Directories.SingleOrDefault(d => d.Name == ppi && d.Parent_id == fndOrNew.Id)
                                : Directories.SingleOrDefault(d => d.Name == ppi && d.Parent_id == null);
                if (fnd == null) {
                    break;
                }
                fndOrNew = fnd;
            }
            if (ix == pathParts.Length) {
                dirCache[path] = fndOrNew;
                return fndOrNew;
            }
            // Each new directory is saved before the next one so its generated Id can become its
            // child's Parent_id. Example: with C: and Music present, "C:\Music\New\Sub" stops at
            // ix 2, then adds New under Music and Sub under New. Only the full path is cached, not
            // the new intermediate prefixes.
            while (ix < pathParts.Length) // add remaining directories
            {
                fndOrNew = new Directory { Name = pathParts[ix], Parent_id = fndOrNew?.Id, Added_date = DateTime.Now };
                Directories.Add(fndOrNew);
                SaveChanges();
                ix++;
            }
            dirCache[path] = fndOrNew;
            return fndOrNew;
        }

        /// <summary>
        /// The rooted check happens inside FindOrAddDirectory, on the directory part. A new File is
        /// saved at once so its Id is set on return.
        /// </summary>
        public File FindOrAddFile(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                throw new ArgumentException("Path can not be empty");
            }
            var dir = FindOrAddDirectory(Path.GetDirectoryName(path));
            string name = Path.GetFileName(path);
            var f = Files.Where(f2 => f2.Directory_id == dir.Id && f2.Name == name).SingleOrDefault();
            if (f != null) {
                return f;
            }

            f = new File { Directory_id = dir.Id, Name = name };
            Files.Add(f);
            SaveChanges();
            return f;
        }

        /// <summary>
        /// Sets each mapping's Position to the zero-based index of its file in list. Files with no
        /// mapping in this list are skipped with a debug message, and mappings for files missing
        /// from list keep their old Position. Saves and returns true only if some position changed.
        /// </summary>
        public bool ReorderList(long listId, IList<File> list)
        {
            bool modified = false;
            var srcLookup = File_list_map.Where(x => x.List_id == listId).ToList();

            for (int i = 0; i < list.Count; i++) {
                var mp = srcLookup.SingleOrDefault(x => x.File_id == list[i].Id);
                if (mp == null) {
                    Alerts.Debug($"{list[i].Id} not found in list {listId}");
                    continue;
                }
                if (mp.Position == i) {
                    continue;
                }
                mp.Position = i;
                modified = true;
            }

            if (modified) {
                SaveChanges();
            }
            return modified;
        }

        /// <summary>
        /// Picks the first free name in the sequence Playlist-1, Playlist-2 and so on. For example,
        /// with Playlist-1 and Playlist-2 taken, the loop ends on Playlist-3.
        /// </summary>
        public string ClonePlaylist(long oldListId)
        {
            var existing = Lists.Where(x => x.Name.StartsWith("Playlist"))
                               .Select(x => x.Name)
                               .ToList();
            string newName = "Playlist-1";
            for (int num = 2;; num++) {
                if (!existing.Contains(newName)) {
                    break;
                }
                newName = $"Playlist-{num}";
            }

            Database.ExecuteSqlCommand(
                @"insert into lists (name, created_date, changed_date)
                                          values (@p0, DATETIME('now'), DATETIME('now'))", newName);

            // Gets the new list's Id by joining lists on the new name, then copies every file
            // mapping of the old list along with its position.
            Database.ExecuteSqlCommand(
                @"insert into File_list_map (File_id, list_id, position)
                                          select File_id, lists.Id, position from File_list_map, lists
                                          where list_id=@p0 and lists.Name=@p1", oldListId, newName);
            return newName;
        }

        /// <summary>
        /// Removing a leaf directory can turn its parent into a new leaf, so the delete repeats
        /// until it removes nothing. For an empty A\B, pass one removes B, pass two removes A, and
        /// pass three stops. Returns true if any row was deleted.
        /// </summary>
        public bool RemoveUnusedDirectories()
        {
            const string deleteUnusedLeafDirectories = @"delete from Directories where id in (
                         select s.Id from Directories s left outer join Directories p on s.Id=p.Parent_id
                         where p.Id is null and s.Id not in (select distinct Directory_id from Files))";

            bool modified = false;
            int count;
            do {
                count = Database.ExecuteSqlCommand(deleteUnusedLeafDirectories);
                if (count > 0) {
                    modified = true;
                }
            } while (count > 0);

            if (modified) {
                SaveChanges();
            }
            return modified;
        }
    }
}
