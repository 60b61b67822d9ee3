/*
 * Hosts the main shell: a left sidebar with the licence badge, the free-plan usage box and
 * navigation, and a frame that shows one of four pages. The constructor draws the badge and usage
 * box, then shows the dashboard. The navigation radio buttons drive the frame through Nav_Checked,
 * and NavigateTo lets pages switch views by checking the matching button. Licence state comes from
 * LicenseManager.Instance and invoice counts from Database.Instance, always for the first company
 * returned.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Media;
using FinSuite.Licensing;
using FinSuite.App.Data;
using FinSuite.App.Views.Pages;

namespace FinSuite.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each page is created once and reused, so going back to a page shows the same instance, and
    /// that page's Loaded handler refreshes it.
    /// </summary>
    private readonly DashboardPage _dashboard = new();
    private readonly ClientsPage _clients = new();
    private readonly InvoicesPage _invoices = new();
    private readonly SettingsPage _settings = new();

    public MainWindow()
    {
        InitializeComponent();
        // A missing or unreadable icon resource is ignored and the window keeps its default icon.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/finsuite.ico")); } catch { }
        UpdateLicenseStatus();
        RefreshInvoiceUsage();
        MainFrame.Navigate(_dashboard);
    }

    /// <summary>
    /// Public so other code can redraw the usage box after invoices change. Example: 36 used of a
    /// 50 maximum gives 36*100.0/50 = 72, so pct is 72, the warning brush is chosen and 14 are
    /// shown as remaining; 55 used caps pct at 100 and remaining at 0.
    /// </summary>
    public void RefreshInvoiceUsage()
    {
        var lm = LicenseManager.Instance;
        if (!lm.IsFree) { FreePlanBox.Visibility = Visibility.Collapsed; return; }
        FreePlanBox.Visibility = Visibility.Visible;
        var companies = Database.Instance.GetCompanies();
        // With no company, the box stays visible but its texts and bar keep their previous values.
        if (companies.Count == 0) return;
        int companyId = companies[0].Id;
        int used = Database.Instance.GetInvoiceCountThisYear(companyId);
        // A null limit from the licence falls back to 50.
        int max = lm.MaxInvoicesPerYear ?? 50;
        int remaining = Math.Max(0, max - used);
        int pct = (int)Math.Min(100, used * 100.0 / max);

        InvoiceUsageText.Text = $"{used} / {max}";
        InvoiceUsageBar.Value = pct;

        Brush color; string detail;
        if (pct >= 100) { color = (Brush)FindResource("DangerBrush"); detail = $"Limit vyčerpán – přejděte na Pro."; }
        else if (pct >= 90) { color = (Brush)FindResource("DangerBrush"); detail = $"Zbývá jen {remaining} faktur!"; }
        else if (pct >= 70) { color = (Brush)FindResource("WarningBrush"); detail = $"Zbývá {remaining} faktur."; }
        else { color = (Brush)FindResource("PrimaryBrush"); detail = $"Zbývá {remaining} faktur."; }

        InvoiceUsageBar.Foreground = color;
        InvoiceUsageDetailText.Text = detail;
        InvoiceUsageDetailText.Foreground = color;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires during InitializeComponent for the dashboard button marked IsChecked in
        // XAML, before MainFrame exists, so that first call is ignored and the constructor
        // navigates instead.
        if (MainFrame == null) return;
        if (sender == NavDashboard) MainFrame.Navigate(_dashboard);
        else if (sender == NavClients) MainFrame.Navigate(_clients);
        else if (sender == NavInvoices) MainFrame.Navigate(_invoices);
        else if (sender == NavSettings) MainFrame.Navigate(_settings);
    }

    private void Nav_Help(object sender, RoutedEventArgs e)
    {
        new Views.Dialogs.HelpDialog { Owner = this }.ShowDialog();
    }

    private void Nav_License(object sender, RoutedEventArgs e)
    {
        var dlg = new Views.Dialogs.LicenseDialog { Owner = this };
        dlg.ShowDialog();
        // The dialog may change the licence, so the badge and usage box are redrawn after it
        // closes, whatever its result.
        UpdateLicenseStatus();
        RefreshInvoiceUsage();
    }

    private void JalsaLia_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.jalsalia.example") { UseShellExecute = true });
    }

    private void Nav_About(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "FinSuite Desktop\nVerze 1.2\n\nFakturační aplikace pro živnostníky a malé firmy.\n\n© 2026 JalsaLia – Jan Novák\nwww.jalsalia.example",
            "O programu", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Checking a button raises Checked, which navigates through Nav_Checked. If the button is
    /// already checked, no event fires and the frame stays as it is. Unknown names select the
    /// dashboard.
    /// </summary>
    public void NavigateTo(string page)
    {
        switch (page)
        {
            case "clients":  NavClients.IsChecked  = true; break;
            case "invoices": NavInvoices.IsChecked = true; break;
            case "settings": NavSettings.IsChecked = true; break;
            default:         NavDashboard.IsChecked = true; break;
        }
    }

    private void UpdateLicenseStatus()
    {
        var lm = LicenseManager.Instance;
        // Order matters: read-only wins over free, and free wins over the Pro states, so each
        // branch returns early. A Pro licence with 14 or fewer days left, for example 10, shows
        // the warning badge with that count.
        if (lm.IsReadOnly)
        {
            LicenseStatusText.Text       = "● Licence vypršela";
            LicenseStatusText.Foreground = FindResource("DangerBrush") as Brush;
            LicensePlanText.Text         = "Pouze čtení";
            LicenseBadge.Background      = FindResource("DangerBgBrush") as Brush;
            LicenseBadge.BorderBrush     = FindResource("DangerBorderBrush") as Brush;
            return;
        }
        if (lm.IsFree)
        {
            LicenseStatusText.Text       = "● Free plán";
            LicenseStatusText.Foreground = FindResource("InfoBrush") as Brush;
            LicensePlanText.Text         = $"1 firma / 50 faktur/rok";
            LicenseBadge.Background      = FindResource("InfoBgBrush") as Brush;
            LicenseBadge.BorderBrush     = FindResource("InfoBorderBrush") as Brush;
            return;
        }
        if (lm.DaysRemaining <= 14)
        {
            LicenseStatusText.Text       = $"● Vyprší za {lm.DaysRemaining} dní";
            LicenseStatusText.Foreground = FindResource("WarningBrush") as Brush;
            LicensePlanText.Text         = "Pro — neomezeně";
            LicenseBadge.Background      = FindResource("WarningBgBrush") as Brush;
            LicenseBadge.BorderBrush     = FindResource("WarningBorderBrush") as Brush;
        }
        else
        {
            LicenseStatusText.Text       = "● Aktivní";
            LicenseStatusText.Foreground = FindResource("SuccessBrush") as Brush;
            LicensePlanText.Text         = lm.IsFree ? $"1 firma / 50 faktur/rok" : "Pro — neomezeně";
            LicenseBadge.Background      = FindResource("SuccessBgBrush") as Brush;
            LicenseBadge.BorderBrush     = FindResource("SuccessBorderBrush") as Brush;
        }
    }
}
