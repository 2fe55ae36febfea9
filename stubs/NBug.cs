// Stand-in for the NBug crash reporter, which NuGet does not serve here: only the members that
// App.xaml.cs uses. Each unhandled exception's report is added to crash-report.txt beside the program.
using System;
using System.IO;
using System.Windows.Threading;

namespace NBug
{
    public static class Settings
    {
        public static bool ReleaseMode { get; set; }
    }

    public static class Handler
    {
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Report(e.ExceptionObject);
        }

        public static void DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Report(e.Exception);
        }

        private static void Report(object exception)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash-report.txt");
            File.AppendAllText(file, DateTime.Now + Environment.NewLine + exception + Environment.NewLine + Environment.NewLine);
        }
    }
}
