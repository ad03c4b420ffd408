using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Controls;
using ValleTra.SystemMonitoring;

namespace ValleTra.Controls;

/// <summary>
/// Interaction logic for NetworkInfoControl.xaml
/// </summary>
public sealed partial class NetworkInfoControl : UserControl {

    private NetworkMonitor? _networkMonitor;
    public NetworkMonitor? NetworkMonitor {
        get {
            return _networkMonitor;
        }
        // Draws the current state at once and again on every NetworkStateChanged.
        set {
            if (_networkMonitor is not null) {
                _networkMonitor.NetworkStateChanged -= NetworkMonitor_NetworkStateChanged;
            }
            _networkMonitor = value;
            if (_networkMonitor is not null) {
                _networkMonitor.NetworkStateChanged += NetworkMonitor_NetworkStateChanged;
            }
            SetContent();
        }
    }

    public NetworkInfoControl() {
        InitializeComponent();
    }

    private void NetworkMonitor_NetworkStateChanged(object sender, EventArgs e) {
        SetContent();
    }

    /// <summary>
    /// Rebuilds the list of interfaces with their status and IPv4 addresses. NetworkStateChanged is
    /// raised off the UI thread, so such calls are marshalled synchronously onto the dispatcher.
    /// </summary>
    private void SetContent() {
        if (this.InterfacePanel.Dispatcher.CheckAccess()) {
            InterfacePanel.Children.Clear();
            if (NetworkMonitor is null) {
                return;
            }

            foreach (NetworkInterface networkInterface in NetworkMonitor.CurrentNetworkState.NetworkInterfaces) {
                IEnumerable<string> addresses = networkInterface.GetIPProperties().UnicastAddresses
                    .Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(ip => ip.Address.ToString());
                InterfacePanel.Children.Add(new TextBlock {
                    Text = $"{networkInterface.Name}: {networkInterface.OperationalStatus} {string.Join(", ", addresses)}",
                });
            }
        }
        else {
            this.InterfacePanel.Dispatcher.Invoke(this.SetContent);
        }
    }
}
