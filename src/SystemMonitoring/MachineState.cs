/*
 * Reads the machine name and serial number once, at construction. A null serial number becomes an
 * empty string, so SerialNumber is never null.
 */
using System.Net.WebSockets;

namespace ValleTra.SystemMonitoring
{
  public partial class MachineState
  {
    public string MachineName { get; }

    public string SerialNumber { get; }

    public MachineState()
    {
      MachineName = GetMachineName();
      SerialNumber = GetSerialNumber() ?? string.Empty;
    }

    string GetMachineName()
    {
      return System.Environment.MachineName;
    }
  }
}
