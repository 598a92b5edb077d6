using System.Windows;

namespace ModernWakeup.App;

public partial class LicenseEntryWindow : Window {
    public LicenseEntryWindow(string? currentKey) {
        InitializeComponent();
        LicenseKeyTextBox.Text = currentKey ?? string.Empty;
    }

    /// <summary>
    /// Trimmed so spaces around a pasted key are not kept.
    /// </summary>
    public string LicenseKey => LicenseKeyTextBox.Text.Trim();

    private void OkButton_Click(object sender, RoutedEventArgs e) {
        DialogResult = true;
    }
}
