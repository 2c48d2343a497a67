/*
 * Holds one music file's record: its name, rating, tag metadata, accent-free copies of artist,
 * title and album, size and play history, along with links to its Directory, list entries and
 * Tags. The constructor starts both collections empty. FullPath, ToString, BuildInfo/Info and
 * StrRating build display text from these values, and FullPath and BuildInfo need Directory to be
 * set. A Rating of 0 means no rating is shown, and 255 is shown as "{-}" or "ToDel".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mp3Manager
{
    public class File
    {
        public File()
        {
            // Both collections start empty, so entries can be added without first checking for
            // null.
            File_list_map = new HashSet<File_list_map>();
            Tags = new HashSet<Tag>();
		}

        public long Id { get; set; }
        public string Name { get; set; }
        public long Directory_id { get; set; }
        public byte Rating { get; set; }
        public DateTime? File_date { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Album { get; set; }
        public string Artist_no_diacritics { get; set; }
        public string Title_no_diacritics { get; set; }
        public string Album_no_diacritics { get; set; }
        public Int16? Track { get; set; }
        public Int16? Disc { get; set; }
        public Int16? Year { get; set; }
        public int? Length { get; set; }
        public long? Filesize { get; set; }
        public Int16? Bitrate { get; set; }
        public string Genre { get; set; }
        public string Crc { get; set; }

        public DateTime? Last_listened { get; set; }
        public int Listen_count { get; set; }

        public string Comment { get; set; }

        public DateTime? Added_date { get; set; }

        public virtual Directory Directory { get; set; }
        public virtual ICollection<File_list_map> File_list_map { get; set; }
        public virtual ICollection<Tag> Tags { get; set; }

        public virtual string FullPath
        {
            // Directory must be loaded; its FullPath comes first and Name is appended with
            // Path.Combine.
            get { return Path.Combine(Directory.FullPath, Name); }
        }

        public override string ToString()
        {
            // Example: Artist "A", Track 3, Title "T", Rating 5 gives "A - [3] T {5}"; a null or
            // zero Track leaves out the bracket part, and Rating 255 appends "{-}" with no leading
            // space.
            return $"{Artist} - {((Track != null && Track.Value > 0) ? $"[{Track.Value}] " : "")}{Title}{((Rating > 0) ? ((Rating < 255) ? string.Format(" {{{0}}}", Rating) : "{-}") : "")}";
        }

        public virtual string BuildInfo(DateTime? fakeLastListen)
        {
            // Placeholder {0} is the newline; years of 1900 or earlier are left out; Length 185
            // prints "03 min 5 sec"; Filesize 5242880 prints "5.00 MB".
            return string.Format(
                "artist: {1}{0}title: {2}{0}album: {3}{4}{0}track: {5}{0}rating: {6}{0}genre: {7}{0}length: {8}{0}size of File: {9:.00} MB{0}bitrate: {10} kbps{0}listened in mp3Manager: {12} times, last: {11}{0}comments: {13}{0}folder: \"{14}\"{0}filename: \"{15}\""
                , Environment.NewLine
                , Artist
                , Title
                , Album
                , ((Year == null) || Year <= 1900) ? "" : $"  ({Year})"  //4
                , (Track != null && Track.Value > 0) ? Track.Value.ToString("00") : ""
                , (Rating != 255) ? Rating.ToString("D") : "ToDel"
                , Genre
                , (Length == null) ? "?" : $"{Length / 60:00.} min {Length % 60} sec"   //8
                , (Filesize == null) ? (double?)null : Filesize / 1024.0 / 1024.0 //9
                , Bitrate //10
                , fakeLastListen?.ToString("yyyy.MM.dd HH:mm:ss") ?? "-"    //11
                , Listen_count    //12
                , Comment   //13
                , Directory.FullPath    //14
                , Name  //15
            );
        }

        /// <summary>
        /// Uses the stored Last_listened; calling BuildInfo directly lets another time be shown
        /// instead.
        /// </summary>
        public virtual string Info => BuildInfo(Last_listened);

		public string StrRating
		{
			get {
				// Rating 0 gives "", 255 gives "{-}", and 7 gives "{7}", like the ToString suffix
				// without its leading space.
				if (Rating == 0)
					return "";
				else if (Rating == 255)
					return "{-}";
				else
					return String.Format("{{{0}}}", Rating);
			}
		}
	}
}
