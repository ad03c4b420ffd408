/*
 * Starts error reporting, then creates and starts one agent and shares it with a tray icon and a
 * single main window. The tray menu and a double-click both reopen that same window. Closing the
 * window only hides it, so the app keeps running in the tray until Exit removes the icon and calls
 * Shutdown. The agent must exist before the window is built, because the window reads the agent's
 * state in its constructor.
 */
using Sentry;
using System.Windows;


namespace ValleTra
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Set once in OnStartup and handed to the main window, so both see the same agent.
        /// </summary>
        Agent.Agent m_agent;

        protected override void OnStartup(StartupEventArgs e)
        {
            SentrySdk.Init(options =>
            {
                // A Sentry Data Source Name (DSN) is required.
                // See https://docs.sentry.io/concepts/key-terms/dsn-explainer/
                // It is read from the SENTRY_DSN environment variable; unset, it is empty and Sentry is off.
                options.Dsn = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? "";
                options.Debug = true;
                options.AutoSessionTracking = true;
                // A rate of 1.0 samples every transaction, and Debug makes the SDK log its own
                // diagnostics.
                options.TracesSampleRate = 1.0;
            });

            // Send a sample event
            SentrySdk.CaptureMessage("ValleTra started");

            base.OnStartup(e);
            // Created before ShowMainWindow runs, because the MainWindow constructor reads the
            // agent's properties and would fail on null.
            m_agent = new Agent.Agent();
            m_agent.Start();

            CreateNotifyIcon();
            ShowMainWindow();
        }

        private System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Created lazily on first show and then reused, so there is at most one window.
        /// </summary>
        private MainWindow _mainWindow;

        private void CreateNotifyIcon()
        {
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = new System.Drawing.Icon("icon.ico"),
                Visible = true,
                Text = "ValleTra"
            };

            _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            contextMenu.Items.Add("Refresh", null, Refresh_Click);
            contextMenu.Items.Add("Open", null, Open_Click);
            contextMenu.Items.Add("Exit", null, Exit_Click);

            _notifyIcon.ContextMenuStrip = contextMenu;
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowMainWindow();
        }

        private void Refresh_Click(object sender, EventArgs e)
        {
            m_agent?.Refresh();
        }

        private void Open_Click(object sender, EventArgs e)
        {
            ShowMainWindow();
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            _notifyIcon.Visible = false;
            _notifyIcon?.Dispose();
            Shutdown();
        }

        private void ShowMainWindow()
        {
            // Builds the window once, so the Closing handler is attached only once.
            if (_mainWindow == null)
            {
                _mainWindow = new MainWindow(m_agent);
                _mainWindow.Closing += MainWindow_Closing;
            }
            _mainWindow.Show();
            _mainWindow.Activate();
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window object alive to be shown again, because a WPF window
            // that has really closed cannot be shown again.
            e.Cancel = true;
            _mainWindow?.Hide();
        }
    }
}
