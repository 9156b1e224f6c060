using System.Windows;
using GalraNo.AuditMessageRecovery.Properties;
using System.ComponentModel;

namespace GalraNo.AuditMessageRecovery
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so the saved values override any size or
            // position set in XAML.
            LoadWindowState();

            // Add closing event handler
            Closing += MainWindow_Closing;
        }

        private void LoadWindowState()
        {
            var settings = Settings.Default;

            // Load position
            Top = settings.WindowTop;
            Left = settings.WindowLeft;

            // Load size
            Height = settings.WindowHeight;
            Width = settings.WindowWidth;

            // Load maximized state
            if (settings.WindowMaximized)
                WindowState = WindowState.Maximized;

            // Ensure window is on screen
            EnsureWindowIsOnScreen();
        }

        /// <summary>
        /// Left and top are clamped first, then right and bottom. If the window is wider than the
        /// virtual screen, the right edge wins: with screen 0 to 1920 and Width 2000, Left becomes
        /// -80.
        /// </summary>
        private void EnsureWindowIsOnScreen()
        {
            // Check if the window is off-screen
            var screenWidth = SystemParameters.VirtualScreenWidth;
            var screenHeight = SystemParameters.VirtualScreenHeight;
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;

            // Ensure window is at least partially visible
            if (Left < screenLeft)
                Left = screenLeft;
            if (Top < screenTop)
                Top = screenTop;
            if (Left + Width > screenLeft + screenWidth)
                Left = screenLeft + screenWidth - Width;
            if (Top + Height > screenTop + screenHeight)
                Top = screenTop + screenHeight - Height;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            SaveWindowState();
        }

        private void SaveWindowState()
        {
            var settings = Settings.Default;

            // Save maximized state
            settings.WindowMaximized = (WindowState == WindowState.Maximized);

            // Only save normal window position and size if not maximized
            if (WindowState == WindowState.Normal)
            {
                settings.WindowTop = Top;
                settings.WindowLeft = Left;
                settings.WindowHeight = Height;
                settings.WindowWidth = Width;
            }

            // Without this call, the changes are lost when the process exits.
            settings.Save();
        }
    }
}
