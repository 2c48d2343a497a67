using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mp3Manager.Tests
{
    /// <summary>
    /// Each test gets a fresh database file, made from the program's schema.sql, in a folder of its
    /// own that the connection string's |DataDirectory| points at.
    /// </summary>
    public abstract class LibraryTest : IDisposable
    {
        protected readonly string TestDir = System.IO.Directory.CreateTempSubdirectory("mp3Manager").FullName;

        static LibraryTest()
        {
            DbProviderFactories.RegisterFactory("System.Data.SQLite", SQLiteFactory.Instance);
            DbProviderFactories.RegisterFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
        }

        protected LibraryTest()
        {
            AppDomain.CurrentDomain.SetData("DataDirectory", TestDir);
            mp3ManagerEntities.ClearDirCache();
            using (var db = new mp3ManagerEntities())
            using (var schema = new StreamReader(typeof(mp3ManagerEntities).Assembly.GetManifestResourceStream("mp3Manager.schema.sql")))
            {
                db.Database.ExecuteSqlCommand(schema.ReadToEnd());
            }
        }

        public void Dispose()
        {
            mp3ManagerEntities.ClearDirCache();
            System.IO.Directory.Delete(TestDir, true);
        }
    }
}
