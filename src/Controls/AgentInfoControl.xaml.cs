using System.Windows.Controls;

namespace ValleTra.Controls;

/// <summary>
/// Interaction logic for AgentInfoControl.xaml
/// </summary>
public sealed partial class AgentInfoControl : UserControl {

    public AgentInfoControl() {
        InitializeComponent();
    }
}
