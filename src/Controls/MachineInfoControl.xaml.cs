using System.Windows.Controls;
using ValleTra.SystemMonitoring;

namespace ValleTra.Controls;

/// <summary>
/// Interaction logic for MachineInfoControl.xaml
/// </summary>
public sealed partial class MachineInfoControl : UserControl {

    private MachineState? _machineState;
    public MachineState? MachineState {
        get {
            return _machineState;
        }
        // Machine name and serial number are read once here; MachineState does not change them.
        set {
            _machineState = value;
            MachineNameRun.Text = value?.MachineName;
            SerialNumberRun.Text = value?.SerialNumber;
        }
    }

    private UserState? _userState;
    public UserState? UserState {
        get {
            return _userState;
        }
        set {
            _userState = value;
            UserRun.Text = value?.User;
        }
    }

    public MachineInfoControl() {
        InitializeComponent();
    }
}
