/*
 * Wraps the persisted Settings for the agent: every write is saved at once and raised as
 * PropertyChanged under the setting's own name, so views can follow the values the agent changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValleTra.Configuration;

public class ObservableSettings : INotifyPropertyChanged
{
    public static ObservableSettings Instance { get; } = new ObservableSettings();

    public event PropertyChangedEventHandler? PropertyChanged;

    private static Settings Stored => Settings.Default;

    public Guid AgentId { get => Stored.AgentId; set => Set(value); }
    public string ProjectId { get => Stored.ProjectId; set => Set(value); }
    public string InstanceId { get => Stored.InstanceId; set => Set(value); }
    public string FingerprintFileUrl { get => Stored.FingerprintFileUrl; set => Set(value); }
    public int FingerprintFileUrlExpiry { get => Stored.FingerprintFileUrlExpiry; set => Set(value); }
    public DateTime LastCheckin { get => Stored.LastCheckin; set => Set(value); }
    public bool LastCheckinSuccess { get => Stored.LastCheckinSuccess; set => Set(value); }
    public bool Registered { get => Stored.Registered; set => Set(value); }
    public string LastFingerprintName { get => Stored.LastFingerprintName; set => Set(value); }
    public bool DebugEnabled { get => Stored.DebugEnabled; set => Set(value); }
    public bool ReportSerials { get => Stored.ReportSerials; set => Set(value); }

    private void Set(object value, [CallerMemberName] string name = "")
    {
        Stored[name] = value;
        Stored.Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
