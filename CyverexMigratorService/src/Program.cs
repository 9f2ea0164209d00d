using System;
using System.Threading;

namespace Cyverex.Migrator.Service {
    static class Program {
        /// <summary>
        /// Serves at the URL given as the first argument, else at the launcher's default, until
        /// Ctrl+C, which stops the engine, or a kill.
        /// </summary>
        static void Main(string[] args) {
            var url = args.Length > 0 ? args[0] : "http://localhost/DaltatorMigration/";
            var app = new ServiceApp();
            app.Start(url);
            Console.WriteLine("Serving at {0}; Ctrl+C stops.", url);

            var exit = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; exit.Set(); };
            exit.WaitOne();
            app.Stop();
        }
    }
}
