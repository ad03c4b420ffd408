/*
 * Binds the agent's monitors and machine and user state into the child views, and keeps the rules
 * view's fingerprint file current by copying it whenever the agent reports a FingerprintFile
 * property change.
 */
#nullable enable

using ValleTra.Agent;
using ValleTra.ViewModels;
using System.Windows;

namespace ValleTra
{
    public partial class MainWindow : Window
    {
        public MainWindow(Agent.Agent agent)
        {
            InitializeComponent();

            AgentInfo.DataContext = new AgentViewModel(agent);
            NetworkInfo.NetworkMonitor = agent.NetworkMonitor;
            MachineInfo.MachineState = agent.MachineState;
            MachineInfo.UserState = agent.UserState;

            RulesInfo.FingerprintFile = agent.FingerprintFile;
            // Only a FingerprintFile change is copied across; other property changes are ignored
            // here.
            agent.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "FingerprintFile")
                {
                    RulesInfo.FingerprintFile = agent.FingerprintFile;
                }
            };
        }
    }
}
