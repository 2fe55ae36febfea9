/*
 * Hooks NBug's handlers to unhandled exceptions from both the whole app domain and the WPF UI
 * dispatcher when the application is constructed.
 */
using System;
using System.Windows;
using NBug;

namespace CuerpoVoluntarios {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        public App() {
            AppDomain.CurrentDomain.UnhandledException += Handler.UnhandledException;
            Current.DispatcherUnhandledException += Handler.DispatcherUnhandledException;
            NBug.Settings.ReleaseMode = true;
        }
    }
}
