using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace mp3Manager.Tests
{
    /// <summary>
    /// Each test scans a "music" folder under TestDir with a real walker and database, then reads
    /// the rows back through new contexts.
    /// </summary>
    public class DirectoryWalkerTests : LibraryTest
    {
        private readonly string music;
        /// <summary>
        /// Both flags are needed: the walker reports progress, and CancelAsync throws unless the
        /// worker supports cancellation.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        public DirectoryWalkerTests()
        {
            music = System.IO.Directory.CreateDirectory(Path.Combine(TestDir, "music")).FullName;
        }

        /// <summary>
        /// Five seconds of MPEG-1 layer III frames at 128 kbps, 44.1 kHz, holding silence.
        /// </summary>
        private string WriteMp3(string relativePath)
        {
            var path = Path.Combine(music, relativePath);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
            // At 128 kbps and 44.1 kHz a frame is 144 × 128000 / 44100 = 417.96 bytes, so 417
            // bytes when the padding bit is clear.
            var frame = new byte[417];
            frame[0] = 0xFF;
            frame[1] = 0xFB;
            frame[2] = 0x90;
            using (var stream = System.IO.File.Create(path))
            {
                // Each frame holds 1152 samples, so 192 frames last 192 × 1152 / 44100 ≈ 5.02 s,
                // which is read back as a length of 5.
                for (int i = 0; i < 192; i++)
                {
                    stream.Write(frame, 0, frame.Length);
                }
            }
            return path;
        }

        private string WriteTaggedMp3(string relativePath, string artist, string title)
        {
            var path = WriteMp3(relativePath);
            using (var tf = TagLib.File.Create(path))
            {
                tf.Tag.Performers = new[] { artist };
                tf.Tag.Title = title;
                // The diacritics let the test check the folded Album_no_diacritics column.
                tf.Tag.Album = "Été à Paris";
                tf.Tag.Genres = new[] { "Chanson" };
                tf.Tag.Track = 7;
                tf.Tag.Year = 1999;
                tf.Save();
            }
            return path;
        }

        private string Synchronize()
        {
            using (var db = new mp3ManagerEntities())
            using (var walker = new DirectoryWalker(worker, db, new DirectoryList { music }))
            {
                walker.Synchronize();
                return walker.SyncErrors;
            }
        }

        private static File Row(string path)
        {
            // The directory cache is cleared so the lookup is not served by directory entries
            // cached by an earlier context.
            mp3ManagerEntities.ClearDirCache();
            using (var db = new mp3ManagerEntities())
            {
                return db.FindFile(path);
            }
        }

        [Fact]
        public void ATaggedFileIsAddedWithItsTags()
        {
            // The trailing space is kept in Artist, but the folded column is trimmed and
            // lower-cased.
            var path = WriteTaggedMp3("a.mp3", "Édith Piaf ", "La Vie en rose");

            // An empty string means no file failed to read.
            Assert.Equal("", Synchronize());

            var f = Row(path);
            Assert.Equal("Édith Piaf ", f.Artist);
            Assert.Equal("La Vie en rose", f.Title);
            Assert.Equal("Été à Paris", f.Album);
            Assert.Equal("Chanson", f.Genre);
            Assert.Equal((short)7, f.Track);
            Assert.Equal((short)1999, f.Year);
            Assert.Equal(5, f.Length);
            Assert.Equal((short)128, f.Bitrate);
            Assert.Equal(new FileInfo(path).Length, f.Filesize);
            Assert.Equal(24, f.Crc.Length);
            Assert.Equal("edith piaf", f.Artist_no_diacritics);
            Assert.Equal("la vie en rose", f.Title_no_diacritics);
            Assert.Equal("ete a paris", f.Album_no_diacritics);
            Assert.NotNull(f.Added_date);
        }

        [Fact]
        public void AnUntaggedFileTakesArtistAndTitleFromItsName()
        {
            var path = WriteMp3("03 - Some Artist - Some Title.mp3");
            // A track number between the artist and the title is skipped as well.
            var numbered = WriteMp3("03 - Other Artist - 05 - Other Title.mp3");
            // A name without the "number - artist - title" shape gives "_?_" for both fields.
            var unnamed = WriteMp3("track.mp3");

            Synchronize();

            var f = Row(path);
            Assert.Equal("Some Artist", f.Artist);
            Assert.Equal("Some Title", f.Title);
            Assert.Equal("some artist", f.Artist_no_diacritics);
            Assert.Equal("Other Artist", Row(numbered).Artist);
            Assert.Equal("Other Title", Row(numbered).Title);
            Assert.Equal("_?_", Row(unnamed).Artist);
            Assert.Equal("_?_", Row(unnamed).Title);
        }

        [Fact]
        public void OnlyAChangedFileIsReadAgain()
        {
            var changed = WriteTaggedMp3("changed.mp3", "Artist", "Old title");
            var unchanged = WriteTaggedMp3("unchanged.mp3", "Artist", "Title");
            Synchronize();
            using (var db = new mp3ManagerEntities())
            {
                // A row that is read again loses this title.
                db.Files.Single(x => x.Name == "unchanged.mp3").Title = "kept";
                db.SaveChanges();
            }

            using (var tf = TagLib.File.Create(changed))
            {
                tf.Tag.Title = "New title";
                tf.Save();
            }
            // This moves the write time well past the one recorded by the first scan, so the file
            // counts as changed.
            System.IO.File.SetLastWriteTime(changed, DateTime.Now.AddMinutes(1));
            Synchronize();

            Assert.Equal("New title", Row(changed).Title);
            // The unchanged file was not read again, so the title edited straight in the database
            // survives.
            Assert.Equal("kept", Row(unchanged).Title);
        }

        [Fact]
        public void AFileGoneFromDiskIsDroppedWithItsEmptyFolder()
        {
            // "sub" holds only this file, so deleting the file leaves the folder empty, while
            // "music" still holds the kept file.
            var gone = WriteMp3(Path.Combine("sub", "01 - A - Gone.mp3"));
            var kept = WriteMp3("01 - A - Kept.mp3");
            Synchronize();
            Assert.NotNull(Row(gone));

            System.IO.File.Delete(gone);
            Synchronize();

            mp3ManagerEntities.ClearDirCache();
            using (var db = new mp3ManagerEntities())
            {
                Assert.Equal(new[] { kept }, db.Files.ToList().Select(x => x.FullPath).ToArray());
                Assert.Null(db.FindDirectory(Path.GetDirectoryName(gone)));
                Assert.NotNull(db.FindDirectory(music));
            }
        }

        [Fact]
        public void AnUnreadableFileIsAddedAndReported()
        {
            var path = Path.Combine(music, "broken.mp3");
            // This content is not audio, but the file still gets a row with a checksum and its
            // path is listed in SyncErrors.
            System.IO.File.WriteAllText(path, "not audio at all");

            var errors = Synchronize();

            Assert.Contains(path, errors);
            Assert.NotNull(Row(path).Crc);
        }

        [Fact]
        public void ACancelledScanChangesNothing()
        {
            WriteMp3("01 - A - B.mp3");
            // Cancellation is requested before the scan starts, and the walker runs on this thread
            // with CancellationPending already true.
            worker.CancelAsync();

            Synchronize();

            using (var db = new mp3ManagerEntities())
            {
                Assert.Empty(db.Files);
            }
        }
    }
}
