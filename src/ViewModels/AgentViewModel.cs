/*
 * Exposes agent and settings values as display strings for data binding. It listens to the shared
 * ObservableSettings and re-raises each change under the same property name, plus
 * LastCheckinResult when either of its inputs changes. Some values come from static members of
 * Agent.Agent and others from the agent instance passed in.
 */
#nullable enable

using ValleTra.Configuration;
using System.ComponentModel;
using System.Runtime;
using static ValleTra.Agent.Agent;


namespace ValleTra.ViewModels
{
    internal class AgentViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string AgentId => Agent.Agent.AgentId;

        public string Registered
        {
            get
            {
                // Based on whether a secret is stored, not on the Registered setting.
                if (!Agent.AgentSecret.HasSecret)
                {
                    return "No";
                }
                return "Yes";
            }
        }

        public string LastCheckin
        {
            get
            {
                // The default setting reads as DateTime.MinValue and shows "Never"; any saved time
                // is shown in the current culture's format.
                if (_settings.LastCheckin != DateTime.MinValue) {
                    return _settings.LastCheckin.ToString();
                }

                return "Never";
            }
        }

        public string LastCheckinResult
        {
            get
            {
                // Blank when no check-in time is saved; otherwise the success flag chooses
                // "Failed" or "Success".
                if (_settings.LastCheckin != DateTime.MinValue) {
                    if (!_settings.LastCheckinSuccess)
                    {
                        return "Failed";
                    }
                    return "Success";
                }
                
                return "";
            }
        }

        public string LastFingerprintName
        {
            get
            {
                return _settings.LastFingerprintName;
            }
        }

        public string Version
        {
            get
            {
                return CurrentAgent.Version;
            }
        }

        /// <summary>
        /// Shows "Unknown" when no registration key is available.
        /// </summary>
        public string RegistrationKey => Agent.Agent.RegistrationKey ?? "Unknown";

        public Agent.Agent CurrentAgent { get; set; }

        private readonly ObservableSettings _settings = ObservableSettings.Instance;

        public AgentViewModel(Agent.Agent agent)
        {
            CurrentAgent = agent;

            // Subscribes to the shared settings instance, so a change to any setting reaches this
            // view model.
            _settings.PropertyChanged += Settings_PropertyChanged;
        }

        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Notifications with a null or empty name, which by convention mean that all
            // properties changed, are dropped here without a refresh.
            if (string.IsNullOrEmpty(e.PropertyName)) return;
            // The name is forwarded unchanged, which works only because the view model's
            // properties share the settings' names, such as LastCheckin and LastFingerprintName.
            OnPropertyChanged(e.PropertyName);
            // The result is derived from LastCheckin and the success flag.
            if (e.PropertyName is nameof(LastCheckin) or nameof(ObservableSettings.LastCheckinSuccess)) OnPropertyChanged(nameof(LastCheckinResult));
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
