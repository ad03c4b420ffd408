using System.Windows.Controls;
using ValleTra.Types;

namespace ValleTra.Controls;

/// <summary>
/// Interaction logic for FingerprintHierarchyControl.xaml
/// </summary>
public sealed partial class FingerprintHierarchyControl : UserControl {

    public FingerprintHierarchyControl() {
        InitializeComponent();

        // The FingerprintFile arrives as DataContext after construction, so the tree is built then.
        DataContextChanged += (sender, e) => SetContent();
    }

    /// <summary>
    /// Rebuilds the tree: fingerprints, their rules, each rule's conditions and the rules nested
    /// beneath each condition.
    /// </summary>
    private void SetContent() {
        FingerprintTree.Items.Clear();
        if (DataContext is not FingerprintFile file) {
            return;
        }

        foreach (Fingerprint fingerprint in file.Fingerprints) {
            LocationPoint location = fingerprint.LocationPoint;
            TreeViewItem item = new TreeViewItem {
                Header = $"{fingerprint.Name} (location {location.LocationId}, level {location.LevelId}, zone {location.ZoneId}, place {location.PlaceId})",
            };
            AddRules(item, fingerprint.Rules);
            FingerprintTree.Items.Add(item);
        }
    }

    private static void AddRules(TreeViewItem parent, List<FingerprintRule> rules) {
        foreach (FingerprintRule rule in rules) {
            TreeViewItem ruleItem = new TreeViewItem { Header = "Rule" };
            foreach (FingerprintCondition condition in rule.Conditions) {
                string arguments = string.Join(", ", (condition.Arguments ?? []).Select(a => $"{a.Name}={a.Value}"));
                TreeViewItem conditionItem = new TreeViewItem {
                    Header = $"{condition.Type} ({arguments}), inverted: {condition.Inverted}",
                };
                AddRules(conditionItem, condition.Rules);
                ruleItem.Items.Add(conditionItem);
            }
            parent.Items.Add(ruleItem);
        }
    }
}
