using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace mp3Manager.Tests
{
    /// <summary>
    /// These tests use absolute paths with "/" separators, under a root directory row named "".
    /// </summary>
    public class mp3ManagerEntitiesTests : LibraryTest
    {
        [Fact]
        public void FilesAndDirectoriesAreFoundByTheirAbsolutePaths()
        {
            using (var db = new mp3ManagerEntities())
            {
                var deep = db.FindOrAddFile("/music/a/b/x.mp3");
                var upper = db.FindOrAddFile("/music/a/y.mp3");

                // Asking again for a known path returns the same row instead of adding one.
                Assert.Equal(deep.Id, db.FindOrAddFile("/music/a/b/x.mp3").Id);
                Assert.Equal(deep.Id, db.FindFile("/music/a/b/x.mp3").Id);
                Assert.Equal(upper.Directory_id, db.FindDirectory("/music/a").Id);
                // The directory itself comes first, followed by the directories below it.
                Assert.Equal(new List<long> { upper.Directory_id, deep.Directory_id }, db.GetSubdirIds("/music/a"));
                Assert.Equal(new List<long> { deep.Directory_id }, db.GetSubdirIds("/music/a/b"));
            }
        }

        [Fact]
        public void UnknownPathsGiveNullAndRelativePathsAreRefused()
        {
            using (var db = new mp3ManagerEntities())
            {
                db.FindOrAddFile("/music/a/x.mp3");

                Assert.Null(db.FindFile("/music/a/other.mp3"));
                Assert.Null(db.FindFile("/music/b/x.mp3"));
                Assert.Null(db.FindDirectory("/music/b"));
                // An unknown folder gives null rather than an empty list.
                Assert.Null(db.GetSubdirIds("/elsewhere"));
                Assert.Throws<ArgumentException>(() => db.FindFile("music/a/x.mp3"));
                Assert.Throws<ArgumentException>(() => db.FindDirectory("music/a"));
                Assert.Throws<ArgumentException>(() => db.FindOrAddFile("music/a/x.mp3"));
                // An empty path is refused just like a relative one.
                Assert.Throws<ArgumentException>(() => db.FindDirectory(""));
            }
        }

        [Fact]
        public void FullPathsAreReadBackFromANewContext()
        {
            using (var db = new mp3ManagerEntities())
            {
                db.FindOrAddFile("/music/a/b/x.mp3");
            }
            // The cache is cleared so the new context builds the full paths from the stored rows.
            mp3ManagerEntities.ClearDirCache();
            using (var db = new mp3ManagerEntities())
            {
                var file = db.Files.Single();
                Assert.Equal("/music/a/b/x.mp3", file.FullPath);
                Assert.Equal("/music/a/b", file.Directory.FullPath);
                // The root row is named "" and its full path is "/".
                Assert.Equal("/", db.Directories.Single(x => x.Parent_id == null).FullPath);
            }
        }

        private static List AddList(mp3ManagerEntities db, string name, params File[] files)
        {
            var list = new List { Name = name };
            for (int i = 0; i < files.Length; i++)
            {
                // Positions start at 0 and follow the order of the arguments.
                list.File_list_map.Add(new File_list_map { File_id = files[i].Id, Position = i });
            }
            db.Lists.Add(list);
            db.SaveChanges();
            return list;
        }

        private static File[] AddFiles(mp3ManagerEntities db, int count)
        {
            return Enumerable.Range(1, count).Select(i => db.FindOrAddFile($"/music/{i}.mp3")).ToArray();
        }

        private static Dictionary<long, int?> Positions(long listId)
        {
            using (var db = new mp3ManagerEntities())
            {
                return db.File_list_map.Where(x => x.List_id == listId).ToDictionary(x => x.File_id, x => x.Position);
            }
        }

        [Fact]
        public void ReorderListRewritesThePositionsInTheGivenOrder()
        {
            long listId;
            File[] f;
            using (var db = new mp3ManagerEntities())
            {
                f = AddFiles(db, 4);
                listId = AddList(db, "Rock", f[0], f[1], f[2]).Id;

                // f[3] is not in the list and is skipped.
                Assert.True(db.ReorderList(listId, new[] { f[2], f[3], f[0], f[1] }));
            }
            var positions = Positions(listId);
            Assert.Equal(0, positions[f[2].Id]);
            Assert.Equal(2, positions[f[0].Id]);
            Assert.Equal(3, positions[f[1].Id]);
            Assert.Equal(3, positions.Count);

            using (var db = new mp3ManagerEntities())
            {
                // The same order a second time changes nothing, so the call returns false.
                Assert.False(db.ReorderList(listId, new[] { f[2], f[3], f[0], f[1] }));
            }
        }

        [Fact]
        public void ClonePlaylistTakesTheNextFreeNameAndTheSameFiles()
        {
            long sourceId;
            using (var db = new mp3ManagerEntities())
            {
                var f = AddFiles(db, 3);
                // "Playlist-1" is already taken, so the clone is expected to get "Playlist-2".
                AddList(db, "Playlist-1");
                sourceId = AddList(db, "Rock", f[2], f[0]).Id;

                Assert.Equal("Playlist-2", db.ClonePlaylist(sourceId));
            }
            using (var db = new mp3ManagerEntities())
            {
                var clone = db.Lists.Single(x => x.Name == "Playlist-2");
                // The clone holds the same file ids at the same positions as the source.
                Assert.Equal(Positions(sourceId), Positions(clone.Id));
                Assert.False(clone.Is_special);
                Assert.NotNull(clone.Created_date);
            }
        }

        [Fact]
        public void RemoveUnusedDirectoriesDropsEmptyChainsAndKeepsUsedFolders()
        {
            using (var db = new mp3ManagerEntities())
            {
                // This builds a chain of three directories that hold no files.
                db.FindOrAddDirectory("/music/empty/deeper/deepest");
                db.FindOrAddFile("/music/full/x.mp3");

                Assert.True(db.RemoveUnusedDirectories());
                // Nothing is left to remove, so the second call returns false.
                Assert.False(db.RemoveUnusedDirectories());
            }
            mp3ManagerEntities.ClearDirCache();
            using (var db = new mp3ManagerEntities())
            {
                // "" is the root and "music" stays as the parent of "full"; the whole empty chain
                // is gone.
                Assert.Equal(new[] { "", "full", "music" }, db.Directories.Select(x => x.Name).OrderBy(x => x).ToArray());
                Assert.NotNull(db.FindFile("/music/full/x.mp3"));
            }
        }

        [Fact]
        public void DeletingAFileOrAListRemovesItsLinks()
        {
            using (var db = new mp3ManagerEntities())
            {
                var f = AddFiles(db, 2);
                AddList(db, "Rock", f[0], f[1]);
                var tag = new Tag { Name = "live" };
                f[0].Tags.Add(tag);
                db.SaveChanges();
            }
            using (var db = new mp3ManagerEntities())
            {
                // Deleting the file also removes its list and tag links, but the tag itself stays.
                db.Files.Remove(db.Files.Single(x => x.Name == "1.mp3"));
                db.SaveChanges();

                Assert.Equal(new[] { "2.mp3" }, db.File_list_map.Select(x => x.File.Name).ToArray());
                // The link table is counted directly with SQL.
                Assert.Equal(0, db.Database.SqlQuery<int>("select count(*) from File_tag_map").Single());
                Assert.Empty(db.Tags.Single().Files);

                db.Lists.Remove(db.Lists.Single());
                db.SaveChanges();
                Assert.Empty(db.File_list_map);
            }
        }
    }
}
