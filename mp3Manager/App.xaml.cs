using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BBCSharp;

namespace mp3Manager
{
    public partial class App
    {
        /// <summary>
        /// The context shared by the windows of the program.
        /// </summary>
        public static mp3ManagerEntities Mp3Ent { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            Mp3Ent = new mp3ManagerEntities();
            // A new database file has no tables yet: they are made from the shipped schema.
            if (Mp3Ent.Database.SqlQuery<int>("select count(*) from sqlite_master where type='table'").Single() == 0)
            {
                using (var schema = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("mp3Manager.schema.sql")))
                {
                    Mp3Ent.Database.ExecuteSqlCommand(schema.ReadToEnd());
                }
            }
            base.OnStartup(e);
        }

        /// <summary>
        /// The windows throw for a user's mistake, such as a list with no name: the error is shown
        /// and the program goes on.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Alerts.Error(e.Exception);
            e.Handled = true;
        }
    }
}
