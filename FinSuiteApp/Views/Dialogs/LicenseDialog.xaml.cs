/*
 * Shows the licence that LicenseManager.Instance holds: its status in the status colour, the plan
 * and the expiry. A key typed into the box is passed to Activate, and its message, a refusal
 * included, is shown as it is; the other button returns to the Free plan. The status is redrawn
 * after every change, and MainWindow redraws its badge once the dialog closes.
 */
using System.Windows;
using System.Windows.Media;
using FinSuite.Licensing;

namespace FinSuite.App.Views.Dialogs;

public partial class LicenseDialog : Window
{
    public LicenseDialog()
    {
        InitializeComponent();
        ShowStatus();
    }

    private void ShowStatus()
    {
        var lm = LicenseManager.Instance;
        StatusText.Text       = lm.StatusText();
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(lm.StatusColor()));
        PlanText.Text         = $"Plán: {lm.PlanLabel}";
        ExpiresText.Text      = lm.IsUnlimited ? "Platnost: neomezená" : $"Platnost do: {lm.ExpiresAt:dd.MM.yyyy}";
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var (ok, message) = LicenseManager.Instance.Activate(KeyInput.Text);
        MessageBox.Show(message, "Licence", MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        ShowStatus();
    }

    private void ResetToFree_Click(object sender, RoutedEventArgs e)
    {
        LicenseManager.Instance.ResetToFree();
        ShowStatus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
