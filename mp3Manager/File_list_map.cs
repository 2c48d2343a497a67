/*
 * Links one File to one List, with an optional position in that list.
 */
namespace mp3Manager
{
    public class File_list_map
    {
        public long File_id { get; set; }
        public long List_id { get; set; }
        public int? Position { get; set; }

        public virtual List List { get; set; }
        public virtual File File { get; set; }
    }
}
