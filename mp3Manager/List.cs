/*
 * Represents a named list of files, reached through File_list_map rows; ToString returns Name for
 * display. Count asks the database directly how many mapping rows carry this list's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace mp3Manager
{
    public class List
    {
        public List()
        {
            // Starts empty so that mappings can be added without a null check.
            File_list_map = new HashSet<File_list_map>();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public bool Is_special { get; set; }
        public DateTime? Created_date { get; set; }
        public DateTime? Changed_date { get; set; }
        public long? Last_played_file_id { get; set; }
        public string Comment { get; set; }

        public virtual ICollection<File_list_map> File_list_map { get; set; }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The query runs on every read and ignores the in-memory File_list_map collection, so only
        /// rows already in the database are counted.
        /// </summary>
        public int Count { get { return App.Mp3Ent.Database.SqlQuery<int>("select count(*) from File_list_map where list_id={0}", this.Id).FirstOrDefault(); } }

    }
}
