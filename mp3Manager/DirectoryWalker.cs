/*
 * Reconciles the database's file records with the audio files found under a list of directories.
 * Synchronize loads every stored record into a path-keyed dictionary, EnumFiles walks each
 * directory recursively and sorts matching files into existing and new lists, and UpdateFile
 * refreshes each record's size, date, hash and tags, with changes saved in batches. Each existing
 * path is removed from the dictionary as it is processed, so the records left over have no file on
 * disk and are deleted. The background worker's cancellation flag is checked between phases and
 * inside loops, and Dispose releases the hash provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BBCSharp;
using TagLib;

namespace mp3Manager
{
    class DirectoryWalker: IDisposable
    {
        /// <summary>
        /// Genres already seen, seeded in the constructor from the stored records; a genre not in
        /// this list triggers a progress report.
        /// </summary>
        private readonly List<string> knownGenre = new List<string>();

        private readonly mp3ManagerEntities mp3Ent;

        private readonly DirectoryList directories;

        private readonly string filter;

        private readonly BackgroundWorker bckWorker;

        private MD5 md5 = new MD5CryptoServiceProvider();

        /// <summary>
        /// Number of changed records allowed to accumulate before SaveChanges is called.
        /// </summary>
        private const int SaveThreshold = 10;

        /// <summary>
        /// When true, an existing file counts as unchanged if its size matches and its timestamp is
        /// within one second, so no hash is needed; when false, the MD5 hash decides.
        /// </summary>
        public bool UseFastFileChangeDetection { get; set; }

        /// <summary>
        /// Fallback parser for file names: "03 - Artist - Title.mp3" gives group 1 "Artist" and
        /// group 2 "Title". The lookbehind stops group 1 from ending in " - digits", so "Artist -
        /// 05 - Title.mp3" also yields "Artist" rather than "Artist - 05".
        /// </summary>
        public const string FileMatchPattern = @"^\s*\d*\s*\-?\s*(\w.*\w)(?<!\s\-\s*\d+)\s*\-\s*\d*\s*\-?\s*(.+)\s*\.\w+\s*$";

        private string syncErrors = "";

        private readonly Regex regex = new Regex(FileMatchPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public string SyncErrors
        {
            get { return syncErrors; }
        }

        private readonly List<string> newFiles = new List<string>();

        private readonly List<string> existingFiles = new List<string>();

        /// <summary>
        /// Keyed by FullPath without regard to case; after the existing-file pass it holds only
        /// records whose files were not found.
        /// </summary>
        private Dictionary<string, File> dbFiles;


        public DirectoryWalker(BackgroundWorker worker, mp3ManagerEntities entities, DirectoryList dirs, string fileFilter = "*.mp3")
        {
            bckWorker = worker;
            if (dirs == null)
                throw new ArgumentNullException("dirs");
            mp3Ent = entities;
            directories = dirs;
            filter = fileFilter;
            UseFastFileChangeDetection = true;
            knownGenre.AddRange(mp3Ent.Files.Select(x => x.Genre).Distinct());
        }


        /// <summary>
        /// Depth first, with subdirectories before the directory's own files; relies on dbFiles
        /// having been built by Synchronize.
        /// </summary>
        private void EnumFiles(string dir)
        {
            foreach (var d in System.IO.Directory.EnumerateDirectories(dir))
            {
                if (bckWorker.CancellationPending)
                    return;
                EnumFiles(d);
            }

            foreach (var f in System.IO.Directory.EnumerateFiles(dir, filter))
            {
                if (dbFiles.ContainsKey(f))
                    existingFiles.Add(f);
                else
                    newFiles.Add(f);
            }
        }


        /// <summary>
        /// Returns true when the record was rewritten and needs saving. Example: stored date
        /// 12:00:00.4, file date 12:00:00.9, same size, gives a 0.5 s difference, so the file is
        /// unchanged and is not hashed.
        /// </summary>
        private bool UpdateFile(File f, string path, bool isNew)
        {
            FileInfo fileInfo = null;

            if (!isNew && UseFastFileChangeDetection)
            {
                // do date and size comparison rather than calculating the expensive CRC
                fileInfo = new FileInfo(path);
                if (f.Filesize == fileInfo.Length && Math.Abs((f.File_date??DateTime.MinValue).Ticks - fileInfo.LastWriteTime.Ticks) < TimeSpan.TicksPerSecond)
                    return false;
            }

            string crc;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                crc = Convert.ToBase64String(md5.ComputeHash(fs));

            // On the slow path an unchanged hash means nothing to update.
            if (!isNew && !UseFastFileChangeDetection && crc == f.Crc)
                return false;

            // fileInfo exists at this point only if the fast path ran.
            if (fileInfo == null)
                fileInfo = new FileInfo(path);

            f.Filesize = fileInfo.Length;
            f.File_date = fileInfo.LastWriteTime;

            // A tag-read failure is appended to SyncErrors, but the record still gets its size,
            // date and hash and is still reported as changed.
            try
            {
                using (var tf = TagLib.File.Create(path))
                {
                    f.Album = tf.Tag.Album ?? "";
                    f.Artist = string.IsNullOrEmpty(tf.Tag.JoinedPerformers) ? tf.Tag.JoinedAlbumArtists : tf.Tag.JoinedPerformers;
                    f.Bitrate = (short) tf.Properties.AudioBitrate;
                    f.Comment = tf.Tag.Comment;
                    f.Disc = (short) tf.Tag.Disc;
                    f.Genre = tf.Tag.JoinedGenres;
                    f.Length = (int) Math.Round(tf.Properties.Duration.TotalSeconds);
                    f.Title = tf.Tag.Title;
                    f.Track = (short) tf.Tag.Track;
                    f.Year = (short) tf.Tag.Year;
                }
                if (string.IsNullOrEmpty(f.Artist) || string.IsNullOrEmpty(f.Title))
                {
                    // Only values that are null or empty are replaced by the parsed artist and
                    // title.
                    var m = regex.Match(f.Name);
                    if (m.Success)
                    {
                        if (string.IsNullOrEmpty(f.Artist))
                            f.Artist = m.Groups[1].Value;
                        if (string.IsNullOrEmpty(f.Title))
                            f.Title = m.Groups[2].Value;
                    }
                    else
                    {
                        // ?? replaces only null, so an empty artist or title stays empty.
                        f.Artist = f.Artist ?? "_?_";
                        f.Title = f.Title ?? "_?_";
                    }
                }

                f.Artist_no_diacritics = f.Artist.ReduceText();
                f.Title_no_diacritics = f.Title.ReduceText();
                f.Album_no_diacritics = f.Album.ReduceText();

                if (!knownGenre.Contains(f.Genre))
                {
                    knownGenre.Add(f.Genre);
                    bckWorker.ReportProgress(0, "genre");
                }
            }
            catch (Exception e)
            {
                syncErrors += Environment.NewLine + path + ": " + e;
            }

            // The hash is stored even when tag parsing failed.
            f.Crc = crc;

            if (isNew)
                f.Added_date = DateTime.Now;

            return true;
        }


        public void Synchronize()
        {
            // Two stored records whose paths differ only by case make ToDictionary throw.
            dbFiles = mp3Ent.Files.ToDictionary(x => x.FullPath, StringComparer.InvariantCultureIgnoreCase);

            newFiles.Clear();
            existingFiles.Clear();

            if (bckWorker.CancellationPending)
                return;

            foreach (var dir in directories)
                EnumFiles(dir);

            if (bckWorker.CancellationPending)
                return;

            int save = 0;

            foreach (string exF in existingFiles)
            {
                if (bckWorker.CancellationPending)
                    break;

                // The counter counts only changed records, so a save happens after every tenth
                // change.
                if (UpdateFile(dbFiles[exF], exF, false))
                    if (++save >= SaveThreshold)
                    {
                        mp3Ent.SaveChanges();
                        save = 0;
                    }

                // Removed whether or not the record changed, so only files missing from disk
                // remain.
                dbFiles.Remove(exF);
            }

            // Flushes the partial batch left over from the existing-file pass.
            if (save > 0)
            {
                mp3Ent.SaveChanges();
                save = 0;
            }

            if (bckWorker.CancellationPending)
                return;

            foreach (string nF in newFiles)
            {
                if (bckWorker.CancellationPending)
                    break;

                if (UpdateFile(mp3Ent.FindOrAddFile(nF), nF, true))
                    if (++save >= SaveThreshold)
                    {
                        mp3Ent.SaveChanges();
                        save = 0;
                    }
            }

            if (save > 0)
            {
                mp3Ent.SaveChanges();
            }

            // A cancelled run stops here and never deletes, because dbFiles would still hold
            // existing files it had not reached.
            if (bckWorker.CancellationPending)
                return;

            if (dbFiles.Count > 0)
            {
                foreach (var toDel in dbFiles)
                    mp3Ent.Files.Remove(toDel.Value);
                mp3Ent.SaveChanges();
                mp3Ent.RemoveUnusedDirectories();
            }
        }


        public void Dispose()
        {
            if(md5 != null)
            {
                md5.Dispose();
                md5 = null;
            }
        }
    }
}
