using System.Windows.Controls;

namespace ValleTra.Controls;

/// <summary>
/// Interaction logic for FingerprintFileDetailsControl.xaml
/// </summary>
public sealed partial class FingerprintFileDetailsControl : UserControl {

    public FingerprintFileDetailsControl() {
        InitializeComponent();
    }
}
