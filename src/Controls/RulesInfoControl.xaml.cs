/*
 * A WPF user control that displays a loaded fingerprint file. Every time FingerprintFile is
 * assigned, the content panel is rebuilt. When a file is set, the panel gets a details control and
 * a hierarchy control, both bound to the file's value. When no file is set, it shows a centred "No
 * rules file loaded" message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ValleTra.Types;

namespace ValleTra.Controls;

/// <summary>
/// Interaction logic for RulesInfoControl.xaml
/// </summary>
public sealed partial class RulesInfoControl : UserControl {

    private FingerprintFile? _fingerprintFile;
    internal FingerprintFile? FingerprintFile {
        get {
            return _fingerprintFile;
        }
        // Assigning any value, including null, rebuilds the panel straight away.
        set {
            _fingerprintFile = value;
            SetContent();
        }
    }

    public RulesInfoControl() {
        InitializeComponent();
        this.DataContext = this;

        // The field is still null at this point, so a new control starts with the placeholder
        // message.
        SetContent();
    }


    /// <summary>
    /// Rebuilds the panel from scratch on each call. On a non-UI thread, it re-runs itself on the
    /// panel's dispatcher with the blocking Invoke, so the caller waits until the rebuild finishes.
    /// </summary>
    private void SetContent() {
        if (this.ContentPanel.Dispatcher.CheckAccess()) {
            ContentPanel.Children.Clear();

            if (FingerprintFile is not null) {
                FingerprintFileDetailsControl fileDetails = new FingerprintFileDetailsControl();
                // Both child controls get FingerprintFile.Value as their DataContext and bind to
                // it.
                fileDetails.DataContext = FingerprintFile.Value;
                ContentPanel.Children.Add(fileDetails);

                FingerprintHierarchyControl hierarchy = new FingerprintHierarchyControl();
                hierarchy.DataContext = FingerprintFile.Value;
                ContentPanel.Children.Add(hierarchy);
            }
            else {
                var lbl = new TextBlock {
                    Text = "No rules file loaded",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                ContentPanel.Children.Add(lbl);
            }
        }
        else {
            this.ContentPanel.Dispatcher.Invoke(this.SetContent);
        }
    }
}
