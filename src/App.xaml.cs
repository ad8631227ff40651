namespace TheGit
{
    using System;
    using Microsoft.UI.Xaml;

    public partial class App : Application
    {
        private Window _window;

        /// <summary>
        /// Gets the instance held alive for the life of the app.
        /// </summary>
        public static Window MainWindow { get; private set; }

        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Launched args.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            _window = new MainWindow();
            MainWindow = _window;
            _window.Activate();

            // Handle activation via command line
            var cmdArgs = Environment.GetCommandLineArgs();
            if (cmdArgs.Length > 1 && !string.IsNullOrWhiteSpace(cmdArgs[1]))
            {
                ((MainWindow)_window).OpenFromCommandLine(cmdArgs[1]);
            }
        }
    }
}
