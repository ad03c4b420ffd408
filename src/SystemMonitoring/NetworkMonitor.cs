#nullable enable

using ValleTra.Types;
using System.Net.NetworkInformation;
using System.Threading; // Required for CancellationToken

namespace ValleTra.SystemMonitoring
{
    /// <summary>
    /// Watches OS network change events and raises NetworkStateChanged only after a 10 second quiet
    /// period.
    /// </summary>
    public class NetworkMonitor
    {
        // Event to notify when network state changes
        public event NetworkStateChangedEventHandler? NetworkStateChanged;
        /// <summary>
        /// Handlers receive EventArgs.Empty; they read CurrentNetworkState for the new snapshot.
        /// </summary>
        public delegate void NetworkStateChangedEventHandler(object sender, EventArgs e);

        // Internal store of network state
        private NetworkState _networkState;

        public NetworkState CurrentNetworkState
        {
            // A new snapshot object is made on every update, so the reference comparison below
            // always counts as a change.
            get => this._networkState;
            private set
            {
                // set it first then emit -- gets semantics more correct

                if (this._networkState != value)
                {
                    // Stored before notifying so the debounced handler sees the latest state.
                    this._networkState = value;
                    SendNetworkStateChanged();
                }
            }
        }

        // Cancellation token source to manage task cancellation
        private CancellationTokenSource? _stateChangeTokenSource;

        public NetworkMonitor()
        {
            // Start monitoring network availability
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            // These static events are never unsubscribed, so a monitor stays rooted for the
            // process lifetime.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

            // set initial value
            _networkState = new NetworkState(NetworkInterface.GetAllNetworkInterfaces());
        }

        /// <summary>
        /// Force a refresh immediately
        /// </summary>
        public void Refresh()
        {
            // Goes through the same debounce, so subscribers hear of it 10 seconds later, not at
            // once.
            UpdateNetworkState();
        }


        /// <summary>
        /// Handle network availability change event
        /// </summary>
        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            UpdateNetworkState();
        }

        /// <summary>
        /// Handle network address change event
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            UpdateNetworkState();
        }

        /// <summary>
        /// Update the internal network state based on current interfaces
        /// </summary>
        private void UpdateNetworkState()
        {
            // Collect current network interfaces
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            // Update the internal network state
            CurrentNetworkState = new NetworkState(interfaces);
        }

        /// <summary>
        /// Notify that network state has changed
        /// </summary>
        private async void SendNetworkStateChanged()
        {
            var tokenSource = new CancellationTokenSource();
            // Cancel any existing task
            Interlocked.Exchange(ref _stateChangeTokenSource, tokenSource)?.Cancel();
            // Each change cancels the previous pending delay. For example, changes at 0 s, 3 s and
            // 5 s produce a single event at 15 s.
            var token = tokenSource.Token;

            // This method is async void, so any exception other than cancellation, including one
            // from a handler, escapes to the synchronisation context.
            try
            {
                // OS network events can arrive on thread-pool threads, so the event may be raised
                // off the UI thread.
                await Task.Delay(10000, token);

                // Trigger the NetworkStateChanged event
                NetworkStateChanged?.Invoke(this, EventArgs.Empty);

                // Clear token source after successful delay, unless a newer change replaced it
                Interlocked.CompareExchange(ref _stateChangeTokenSource, null, tokenSource);
            }
            catch (TaskCanceledException)
            {
                // Task was canceled, no action needed
            }
        }
    }
}
