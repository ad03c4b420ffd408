/*
 * Runs the agent's background loop. Start loads the endpoint and registration key, then drives
 * three System.Timers timers (hourly check-in, ten-minute rule file refresh, two-minute daily
 * presence retry), along with network-change and peripheral-change events. CheckIn registers the
 * device on first run, then reports to the server and learns the rule file URL and its expiry.
 * CheckFingerprintFile downloads newer rule files and re-runs presence. CheckPresence matches the
 * current network state against the loaded rules and resends a fingerprint only when it changes or
 * has not been sent today, together with any queued peripheral serials. State lives in
 * ObservableSettings and in fields shared by timer callbacks that run on pool threads.
 */
using ValleTra.CIDR;
using ValleTra.Clients;
using ValleTra.Configuration;
using ValleTra.RulesEngine;
using ValleTra.SystemMonitoring;
using ValleTra.Types;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ValleTra.Agent
{
    public class Agent : INotifyPropertyChanged
    {
        private Fingerprint? _lastFingerprint = null;

        /// <summary>
        /// Created in CheckIn once project and instance ids exist, then reused for every later
        /// check-in.
        /// </summary>
        private ValleTra.Clients.CheckinClient _checkInClient;

        private FingerprintFile? _fingerprintFile;

        /// <summary>
        /// Only a rule file with a higher version replaces this one (see CheckFingerprintFile); the
        /// private setter makes every replacement raise PropertyChanged.
        /// </summary>
        internal FingerprintFile? FingerprintFile
        {
            get => _fingerprintFile;
            private set
            {
                _fingerprintFile = value;
                OnPropertyChanged(nameof(FingerprintFile));
            }
        }

        /// <summary>
        /// CheckPresence compares its id to avoid resending the same fingerprint within a day;
        /// Refresh and an empty match set it to null so the next match is sent again.
        /// </summary>
        internal Fingerprint? LastFingerprint
        {
            get => _lastFingerprint;
            set
            {
                _lastFingerprint = value;
                OnPropertyChanged(nameof(LastFingerprint));
            }
        }

        public MachineState MachineState { get; } = new MachineState();
        public NetworkMonitor NetworkMonitor = new NetworkMonitor();
        public UserState UserState = new UserState();

        public string Version => AppConstants.AppVersion;

        private RulesEngine.RulesEngine _rulesEngine = new RulesEngine.RulesEngine();

        private System.Timers.Timer? _checkinTimer;
        private System.Timers.Timer? _fingerprintCheckTimer;
        private System.Timers.Timer? _timeOfDayTimer;

        private static BufferedLogger _logger = ValleTra.Logging.LoggerProvider.Instance;

        /// <summary>
        /// Time the rules engine last ran; CheckTimeOfDay stops retrying for the day once this
        /// falls after today's midnight.
        /// </summary>
        private DateTime _lastPresenceCheck = DateTime.MinValue;
        /// <summary>
        /// Time of the last successful presence send; a value before today forces an unchanged
        /// fingerprint to be resent.
        /// </summary>
        private DateTime _lastPresenceSent = DateTime.MinValue;

        /// <summary>
        /// Both stay empty if configuration loading fails in Start.
        /// </summary>
        private string _endpoint = "";
        private string _registrationKey = "";

        /// <summary>
        /// Static, so it is shared by every Agent instance; a capacity of one lets only a single
        /// check-in run at a time.
        /// </summary>
        private static readonly SemaphoreSlim _checkinSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Snapshot of the peripherals already seen, used to find newly attached ones.
        /// </summary>
        private HashSet<PeripheralInformation> _peripherals = new HashSet<PeripheralInformation>();
        /// <summary>
        /// Newly attached peripherals waiting for the next presence send; cleared only after a send
        /// succeeds.
        /// </summary>
        private readonly List<PeripheralInformation> _unreportedPeripherals = new List<PeripheralInformation>();

        #region Agent Info
        /// <summary>
        /// On the first read with an empty setting, a new GUID is generated and stored, so every
        /// later read returns the same id; it also names the RSA key container.
        /// </summary>
        public static string AgentId
        {
            get
            {
                var agentId = Settings.AgentId;
                if (Guid.Empty.Equals(agentId)) {
                    agentId = Guid.NewGuid();
                    Settings.AgentId = agentId;
                }
                return agentId.ToString();
            }
        }

        /// <summary>
        /// Both ids are written by registration; assigning null stores an empty string instead.
        /// </summary>
        public static string? ProjectId
        {
            get { return Settings.ProjectId; }
            set { Settings.ProjectId = value ?? string.Empty; }
        }

        public static string? InstanceId
        {
            get { return Settings.InstanceId; }
            set { Settings.InstanceId = value ?? string.Empty; }
        }

        /// <summary>
        /// Copied from configuration in Start; null until then.
        /// </summary>
        public static string RegistrationKey { get; private set; }
        #endregion

        #region Constructors and Core Methods
        public Agent() { }

        /// <summary>
        /// Async void, so callers cannot await it and control returns to them at the first await.
        /// Clearing the key container first means a registration during this run works with a
        /// freshly generated pair.
        /// </summary>
        public async void Start()
        {
            KeyManager.ClearKeys("ValleTra" + AgentId);
            // A configuration failure is reported and swallowed, leaving the endpoint and key
            // empty while the timers still start.
            try
            {
                ValleTra.Configuration.ConfigurationHelper configurationHelper =
                    new ValleTra.Configuration.ConfigurationHelper();
                _endpoint = configurationHelper.Endpoint;
                _registrationKey = configurationHelper.RegistrationKey;
                RegistrationKey = _registrationKey;
            }
            catch (Exception e)
            {
                Sentry.SentrySdk.CaptureException(e);
                _logger.Error($"Failed to load plist: {e.Message}");
            }
            

            // Subscribed before the timers and fetches, so network changes during startup already
            // trigger presence checks.
            NetworkMonitor.NetworkStateChanged += OnNetworkStateChanged;

            // Elapsed fires on a thread-pool thread; the semaphore in CheckIn keeps ticks from
            // overlapping.
            _checkinTimer = new System.Timers.Timer
            {
                Interval = 3600000, // 60 minutes in milliseconds
                AutoReset = true
            };
            _checkinTimer.Elapsed += async (sender, e) => await CheckIn();
            _checkinTimer.Start();

            // Each tick re-fetches the rule file, which also renews a missing or expired URL
            // through CheckIn.
            _fingerprintCheckTimer = new System.Timers.Timer
            {
                Interval = 600000, // 10 minutes in milliseconds
                AutoReset = true
            };
            _fingerprintCheckTimer.Elapsed += async (sender, e) => await CheckFingerprintFile();
            _fingerprintCheckTimer.Start();

            // Started before the time-of-day timer, whose callback reads the lock state and last
            // click time.
            ScreenLockWatcher.StartWatching();
            _timeOfDayTimer = new System.Timers.Timer
            {
                Interval = 120000, // 2 minutes in milliseconds
                AutoReset = true
            };
            _timeOfDayTimer.Elapsed += (sender, e) => CheckTimeOfDay();
            _timeOfDayTimer.Start();

            // With a URL cached from an earlier run, rules are fetched before check-in so presence
            // can be evaluated without waiting for the server.
            if (!string.IsNullOrEmpty(Settings.FingerprintFileUrl))
            {
                await CheckFingerprintFile();
            }

            MachineState.Peripherals.CollectionChanged += Peripherals_CollectionChanged;

            // Check-in may register the device or deliver a new URL, so the rule file is fetched
            // again afterwards.
            await CheckIn();
            await CheckFingerprintFile();
            // If no change event has fired yet, the snapshot is empty and every attached
            // peripheral is queued; for example, three attached monitors give three unreported
            // entries.
            if (Settings.ReportSerials) {
                Process_PeripheralInformation(new List<PeripheralInformation>(MachineState.Peripherals));
            }

        }

        /// <summary>
        /// The timers are disposed, so a later Start builds new ones.
        /// </summary>
        public void Stop()
        {
            _checkinTimer?.Stop();
            _checkinTimer?.Dispose();
            _fingerprintCheckTimer?.Stop();
            _fingerprintCheckTimer?.Dispose();
            _timeOfDayTimer?.Stop();
            _timeOfDayTimer?.Dispose();
            NetworkMonitor.NetworkStateChanged -= OnNetworkStateChanged;
            MachineState.Peripherals.CollectionChanged -= Peripherals_CollectionChanged;
        }

        /// <summary>
        /// Clearing LastFingerprint first makes the next CheckPresence treat any match as new and
        /// send it.
        /// </summary>
        public void Refresh()
        {
            LastFingerprint = null;
            NetworkMonitor.Refresh();
        }
        #endregion

        #region Agent Registration and CheckIn
        private async Task CheckIn()
        {
            // Wait(0) never blocks. If a check-in is already running, including one whose
            // CheckFingerprintFile call loops back here because the URL is stale, this call
            // returns at once, which also ends that mutual recursion.
            if (!_checkinSemaphore.Wait(0))
            {
                return;// Already running, skip this execution
            }
            try {
                if (!Settings.Registered) {
                    try {
                        AgentRegistration agentRegistration = new AgentRegistration(_endpoint, _registrationKey);
                        await agentRegistration.RegisterAgent(MachineState, UserState);
                    } catch (Exception e) {
                        Sentry.SentrySdk.CaptureMessage("Failed to register agent", Sentry.SentryLevel.Error);
                        Sentry.SentrySdk.CaptureException(e);
                        _logger.Error($"Failed to register agent: {e.Message}");
                        // Returning here skips the check-in and leaves LastCheckin unchanged; the
                        // finally block still releases the semaphore.
                        return;
                    }
                }

                // Built once with the ids present at that moment and reused afterwards.
                if (_checkInClient == null)
                {
                    var projectId = ProjectId;
                    var instanceId = InstanceId;
                    if (projectId == null || instanceId == null)
                    {
                        _logger.Debug("Missing project ID or instance ID");

                        return;
                    }
                    _checkInClient = new ValleTra.Clients.CheckinClient(_endpoint, AgentId, projectId, instanceId);
                }

                try
                {
                    // Sends the loaded rule version (0 when none) and whether the URL is missing
                    // or expired.
                    var response = await _checkInClient.SendCheckIn(
                        AppConstants.AppVersion,
                        _fingerprintFile?.FingerprintVersion ?? 0,
                        NeedNewUrl,
                        UserState.User
                    );

                    Settings.LastCheckinSuccess = true;

                    // Shouldn't be null, but update anyway
                    Settings.DebugEnabled = response.EnableDebug;
                    // A missing ReportSerials value turns serial reporting off.
                    Settings.ReportSerials = response.ReportSerials ?? false;
                    _logger.Debug($"Check-in successful: Debug = {response.EnableDebug}");
                    if (!string.IsNullOrEmpty(response.FingerprintFileUrl) )
                    {
                        Settings.FingerprintFileUrl = response.FingerprintFileUrl;

                        // A missing expiry is stored as 0, which NeedNewUrl treats as already
                        // expired, so the next fingerprint check calls CheckIn again.
                        Settings.FingerprintFileUrlExpiry = response.UrlExpiresAt ?? 0;
                        await CheckFingerprintFile();// Force a fingerprint fetch
                    }
                    // Covers the case where no new URL arrived but no rule file is loaded yet,
                    // such as when an earlier fetch returned nothing.
                    if (FingerprintFile == null)
                    {
                        await CheckFingerprintFile();
                    }
                    
                }
                catch (Exception)
                {
                    // A failed request only flips the success flag; later timer ticks retry.
                    Settings.LastCheckinSuccess = false;
                }

                // Recorded after both successful and failed requests, but not when registration or
                // the id check returned early.
                Settings.LastCheckin = DateTime.Now;
            }
            finally
            {
                // Release the semaphore when done, even if an exception occurs
                _checkinSemaphore.Release();
            }
        }

        #endregion

        #region Peripherals

        /// <summary>
        /// Raised for every add, remove or reset; a removal also updates the snapshot, so a
        /// peripheral that is detached and reattached counts as new again.
        /// </summary>
        private void Peripherals_CollectionChanged(Object? sender, NotifyCollectionChangedEventArgs e)
        {
            Process_PeripheralInformation(new List<PeripheralInformation>(MachineState.Peripherals));
        }

        /// <summary>
        /// Diffs MachineState.Peripherals against the previous snapshot using PeripheralInformation
        /// equality.
        /// </summary>
        private void Process_PeripheralInformation(List<PeripheralInformation> peripherals)
        {
            var newPeripherals = new HashSet<PeripheralInformation>(MachineState.Peripherals);
            // Except is lazy but has already captured the old set, so replacing _peripherals on
            // the next line does not change what difference compares against.
            var difference = newPeripherals.Except(_peripherals);
            _peripherals = newPeripherals;
            if (difference.Any())
            {
                _logger.Debug($"New peripherals detected: {string.Join(", ", difference.Select(p => p.SerialNumber))}");
                // Adds to any batch still waiting from an earlier change.
                lock (_unreportedPeripherals) _unreportedPeripherals.AddRange(difference);
                // Clearing LastFingerprint means the matched fingerprint is resent along with the
                // serials.
                Refresh();
            } else
            {
                _logger.Debug("No new peripherals detected");
            }
        }

        #endregion

        #region Fingerprint and Presence Management

        /// <summary>
        /// A renewal through CheckIn comes first when the URL is missing or expired.
        /// </summary>
        private async Task CheckFingerprintFile()
        {
            if (NeedNewUrl)
            {
                await CheckIn();
            }

            // Still empty after the check-in attempt, for example when the server sent no URL, so
            // there is nothing to fetch.
            if (string.IsNullOrEmpty(Settings.FingerprintFileUrl))
            {
                return;
            }

            var fingerprintFile = await Clients.FingerprintFileClient.Fetch(
                Settings.FingerprintFileUrl
            );

            // With nothing loaded the bar is 0. For example, with version 5 loaded, a fetched 5 is
            // ignored and a fetched 6 is accepted; a null result keeps the current file.
            if (fingerprintFile != null &&
                fingerprintFile.Value.FingerprintVersion > (FingerprintFile?.FingerprintVersion ?? 0))
            {
                FingerprintFile = fingerprintFile.Value;

                // A newer rule set can change which fingerprint matches, so presence is
                // re-evaluated at once.
                if (NetworkMonitor.CurrentNetworkState != null)
                {
                    await CheckPresence(NetworkMonitor.CurrentNetworkState);
                }
            }
        }

        /// <summary>
        /// Sends presence when the matched fingerprint is new for the day or peripherals are
        /// queued.
        /// </summary>
        private async Task CheckPresence(NetworkState networkState)
        {
            _lastPresenceCheck = DateTime.MinValue; // We don't want to transmit at 5am the next day for being too early
            // Skips when the screen is locked, or when a click was recorded but before today's
            // midnight; DateTime.MinValue means no click is recorded and does not cause a skip.
            if (ScreenLockWatcher.IsLocked || (ScreenLockWatcher.LastClickTime != DateTime.MinValue && DateTime.Compare(ScreenLockWatcher.LastClickTime, DateTime.Today) < 0))
            {
                _logger.Debug($"Skipping presence check - {ScreenLockWatcher.IsLocked} {ScreenLockWatcher.LastClickTime}");
                return;
            }

            Fingerprint? new_fingerprint = null;
            if (_fingerprintFile != null)
            {
                var currentFingerprint = await _rulesEngine.Check(networkState, _fingerprintFile.Value);
                // Set only after the rules ran, so CheckTimeOfDay keeps retrying on days when
                // every check was skipped.
                _lastPresenceCheck = DateTime.Now;
                if (currentFingerprint != null)
                {
                    // Example: the same id sent yesterday at 17:00 is resent on today's first
                    // check, because _lastPresenceSent is before today.
                    if (LastFingerprint?.FingerprintId != currentFingerprint.Value.FingerprintId ||
                        DateTime.Compare(_lastPresenceSent, DateTime.Today) < 0)
                    {
                        new_fingerprint = currentFingerprint.Value;
                        _logger.Debug($"New fingerprint detected: {new_fingerprint.Value.FingerprintId} at {new_fingerprint.Value.LocationPoint}");
                    } else
                    {
                        _logger.Debug($"Not sending presence - already sent for this fingerprint id");
                    }
                }
                else
                {
                    _logger.Debug("No matching fingerprint found for the current network state");
                }
            }

            // Queued peripherals alone are enough to send; location and fingerprint id then go out
            // as null.
            if (new_fingerprint != null || _unreportedPeripherals.Any())
            {
                try
                {
                    // Peripherals without a serial number are left out of the payload but are
                    // still cleared from the queue on success.
                    PeripheralInformation[] peripherals;
                    lock (_unreportedPeripherals) peripherals = _unreportedPeripherals.ToArray();
                    var serialNumbers = peripherals
                        .Where(p => !string.IsNullOrEmpty(p.SerialNumber))
                        .Select(p => p.SerialNumber)
                        .ToArray();
                    _logger.Debug($"Sending presence for fingerprint: {new_fingerprint?.FingerprintId} at {new_fingerprint?.LocationPoint}, serials: {serialNumbers.Length}");
                    // A new client for each send, built from the current project and instance ids.
                    var presenceClient = new ValleTra.Clients.PresenceClient(_endpoint, AgentId, ProjectId, InstanceId);
                    await presenceClient.SendPresence(
                        AgentId,
                        new_fingerprint?.LocationPoint,
                        new_fingerprint?.FingerprintId,
                        serialNumbers,
                        DateTime.Now,
                        _fingerprintFile?.FingerprintVersion ?? 0
                    );
                    // State changes only after the send returns, so a failed send keeps the queue
                    // and the old fingerprint for a retry; when only serials were sent,
                    // LastFingerprint becomes null.
                    LastFingerprint = new_fingerprint;
                    Settings.LastFingerprintName = new_fingerprint.HasValue ? new_fingerprint.Value.Name : "";
                    // Only the peripherals sent are removed; any queued during the send stay.
                    lock (_unreportedPeripherals) _unreportedPeripherals.RemoveAll(peripherals.Contains);
                    _lastPresenceSent = DateTime.Now;
                }
                catch (Exception e)
                {
                    Sentry.SentrySdk.CaptureMessage("Failed to send presence", Sentry.SentryLevel.Error);
                    Sentry.SentrySdk.CaptureException(e);
                    _logger.Error($"Failed to send presence: {e.Message}");
                }
            }
            else
            {
                _logger.Debug("No matching fingerprint found for the current network state and no serials to send");
                // No match and nothing queued, so the last fingerprint is forgotten and a later
                // match is sent again.
                LastFingerprint = null;
                Settings.LastFingerprintName = "";
            }
        }

        /// <summary>
        /// The expiry is in Unix seconds compared with the current UTC time, so a stored expiry of
        /// 0 is always stale.
        /// </summary>
        private static bool NeedNewUrl => string.IsNullOrEmpty(Settings.FingerprintFileUrl) ||
            Settings.FingerprintFileUrlExpiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        #endregion

        #region Settings
        private static ObservableSettings Settings => ObservableSettings.Instance;
        #endregion

        #region Event Handlers
        /// <summary>
        /// Async void event handler; every change with a known network state re-runs the presence
        /// check.
        /// </summary>
        private async void OnNetworkStateChanged(Object? sender, EventArgs e)
        {
            _logger.Debug("Network state changed");
            if (NetworkMonitor.CurrentNetworkState != null)
            {
                await CheckPresence(NetworkMonitor.CurrentNetworkState);
            }
        }

        private void CheckTimeOfDay()
        {
            _logger.Debug("Time of day check");
            // A Compare result above 0 means the last check happened after today's midnight;
            // MinValue, which each CheckPresence sets at its start, never passes.
            if (!_unreportedPeripherals.Any() && DateTime.Compare(_lastPresenceCheck, DateTime.Today) > 0)
            {
                _logger.Debug($"Skipping check because lastPresenceCheck was today {_lastPresenceCheck.ToShortTimeString()} {DateTime.Compare(_lastPresenceCheck, DateTime.Today)}");

                return;
            }
            if (ScreenLockWatcher.IsLocked)
            {
                _logger.Debug("Skipping check because screen is locked");
                return;
            }
            // Time-of-day check
            if (DateTime.Compare(ScreenLockWatcher.LastClickTime, DateTime.Today) < 0)
            {
                _logger.Debug("Skipping check because mouse not clicked");
                return;
            }
            // Refresh clears LastFingerprint, so a match found afterwards is sent again.
            Refresh();
        }
        #endregion

        #region INotifyPropertyChanged
        /// <summary>
        /// Lets data bindings follow changes to FingerprintFile and LastFingerprint.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
