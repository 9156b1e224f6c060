/*
 * Sets up file logging under the working directory's Logs folder and applies the configured log
 * level. It then resolves the navigation controller from the container to build the main window's
 * view model. Closing is blocked while a job runs, and on exit logging stops and the writer is
 * disposed.
 */
using System;
using System.IO;
using System.Windows;
using GalraNo.AuditMessageRecovery.BootStrapper;
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.ViewModels;
using Unity;
using GalraNo.Core.Logging;

namespace GalraNo.AuditMessageRecovery
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept so that OnExit can dispose the same writer that was handed to Logger.StartLogging.
        /// </summary>
        private static TextLogWriter _textLogger;
        protected override void OnStartup(StartupEventArgs e)
        {
            var logFileName = Path.Combine(GlobalSettings.WorkingDirectory, "Logs", "BelleLor.log");
            _textLogger = new TextLogWriter("GalraNo Audit Message Recovery Tool Log", logFileName);
            Logger.StartLogging(_textLogger);

            // A LogLevel other than Default or Debug (compared case-insensitively) leaves Logger's
            // level settings as they were.
            if (GlobalSettings.LogLevel.Equals("Default", StringComparison.OrdinalIgnoreCase))
                Logger.LevelSettings.EnableDefaultLevels();
            else if (GlobalSettings.LogLevel.Equals("Debug", StringComparison.OrdinalIgnoreCase))
                Logger.LevelSettings.EnableAllLevels();

            Logger.Info("LogLevel is " + GlobalSettings.LogLevel);

            var navigationController = BootStrapper.BootStrapper.Container.Resolve<INavigationController>();

            MainWindow = new MainWindow { DataContext = new MainViewModel(navigationController) };
            MainWindow.Closing += MainWindow_Closing;
            MainWindow.Show();

            base.OnStartup(e);
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is cancelled only when the current view model reports a running job; a
            // null DataContext or CurrentViewModel lets the window close.
            if (((MainViewModel)MainWindow.DataContext)?.CurrentViewModel?.IsJobInProgress == true)
                e.Cancel = true;
        }


        protected override void OnExit(ExitEventArgs e)
        {
            // Logging is stopped before the writer it uses is disposed.
            Logger.StopLogging();
            _textLogger.Dispose();
            _textLogger = null;
            base.OnExit(e);
        }
    }
}
