using System;

namespace FilesystemTree
{
    /// <summary>
    /// Wraps whatever went wrong while the tree was being set up.
    /// </summary>
    public class FilesystemTreeException : Exception
    {
        public FilesystemTreeException(Exception inner)
            : base(inner.Message, inner)
        {
        }
    }
}
