/*
 * Tag entity with an id, name and comment, whose Files set starts empty so a new tag can take
 * files immediately.
 */
namespace mp3Manager
{
    using System.Collections.Generic;

    public partial class Tag
    {
        public Tag()
        {
            Files = new HashSet< File>();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }

        public virtual ICollection< File> Files { get; set; }
    }
}
