/*
 * WMI part of MachineState: the BIOS serial number and the attached monitors, kept current by a
 * watcher on device-change events. Where WMI is unavailable (it throws
 * PlatformNotSupportedException off Windows) the serial is null and the list stays empty.
 */
#nullable enable

using System.Collections.ObjectModel;
using System.Management;
using ValleTra.Types;

namespace ValleTra.SystemMonitoring
{
  public partial class MachineState
  {
    private ObservableCollection<PeripheralInformation>? _peripherals;
    private ManagementEventWatcher? _deviceWatcher;

    /// <summary>
    /// Attached monitors. Read on first access, which also starts the watcher; after that entries
    /// are added and removed as monitors are attached and detached.
    /// </summary>
    public ObservableCollection<PeripheralInformation> Peripherals
    {
      get
      {
        if (_peripherals == null)
        {
          _peripherals = new ObservableCollection<PeripheralInformation>(ReadMonitors() ?? new List<PeripheralInformation>());
          WatchMonitors();
        }
        return _peripherals;
      }
    }

    /// <summary>
    /// BIOS serial number from Win32_BIOS, or null when it cannot be read.
    /// </summary>
    string? GetSerialNumber()
    {
      try
      {
        using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().Select(o => o["SerialNumber"] as string).FirstOrDefault();
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Monitors from WmiMonitorID in root\wmi, or null when WMI cannot be queried.
    /// </summary>
    static List<PeripheralInformation>? ReadMonitors()
    {
      try
      {
        using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT UserFriendlyName, SerialNumberID FROM WmiMonitorID");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>()
          .Select(o => new PeripheralInformation(PeripheralType.Monitor, DecodeCharCodes(o["UserFriendlyName"]), DecodeCharCodes(o["SerialNumberID"])))
          .ToList();
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// WmiMonitorID strings are arrays of character codes padded with zeros; a missing array gives "".
    /// </summary>
    static string DecodeCharCodes(object? value)
    {
      return value is ushort[] codes ? new string(codes.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()) : "";
    }

    /// <summary>
    /// Re-reads the monitors on every Win32_DeviceChangeEvent. Changes are applied through the
    /// synchronisation context of the first reader (the UI thread), so bound views may follow them.
    /// </summary>
    void WatchMonitors()
    {
      var context = SynchronizationContext.Current;
      try
      {
        _deviceWatcher = new ManagementEventWatcher("SELECT * FROM Win32_DeviceChangeEvent");
        _deviceWatcher.EventArrived += (sender, e) =>
        {
          var monitors = ReadMonitors();
          if (monitors == null)
          {
            return;
          }
          if (context != null)
          {
            context.Post(_ => ApplyMonitors(monitors), null);
          }
          else
          {
            ApplyMonitors(monitors);
          }
        };
        _deviceWatcher.Start();
      }
      catch (Exception)
      {
        _deviceWatcher = null;
      }
    }

    /// <summary>
    /// Removes monitors no longer present and adds new ones, leaving unchanged entries in place.
    /// </summary>
    void ApplyMonitors(List<PeripheralInformation> monitors)
    {
      var peripherals = _peripherals!;
      foreach (var removed in peripherals.Except(monitors).ToList())
      {
        peripherals.Remove(removed);
      }
      foreach (var added in monitors.Except(peripherals).ToList())
      {
        peripherals.Add(added);
      }
    }
  }
}
