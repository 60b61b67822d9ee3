/*
 * Shows the dashboard for the first company: four totals, the first ten invoices from the invoice
 * list, and, on the free plan, a usage box with an upgrade button. Refresh runs each time the page
 * loads; it updates overdue statuses first, then reads stats and invoices from Database.Instance.
 * Quick-action buttons switch pages through the hosting MainWindow, and the usage maths matches
 * the sidebar box in MainWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using FinSuite.App.Data;
using FinSuite.App.Views.Dialogs;

namespace FinSuite.App.Views.Pages;

public partial class DashboardPage : Page
{
    public DashboardPage()
    {
        InitializeComponent();
        // Loaded fires every time the frame shows this page again, so the figures are reloaded on
        // each visit.
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        var db = Database.Instance;
        var companies = db.GetCompanies();
        // Without a company, every figure shows zero and the free-plan box is hidden.
        if (companies.Count == 0)
        {
            InvoiceCountText.Text = "0";
            ClientCountText.Text  = "0";
            RevenueText.Text      = "0 Kč";
            UnpaidText.Text       = "0";
            RecentInvoicesGrid.ItemsSource = null;
            FreePlanDashBox.Visibility     = Visibility.Collapsed;
            return;
        }

        int companyId = companies[0].Id;
        // Runs before the stats and the invoice list are read, so both see the statuses it has
        // just updated.
        db.UpdateOverdueStatuses(companyId);
        var (invoiceCount, clientCount, revenue, unpaid) = db.GetDashboardStats(companyId);

        InvoiceCountText.Text = invoiceCount.ToString();
        ClientCountText.Text  = clientCount.ToString();
        // N0 rounds to a whole number and uses the current culture's group separator; for example
        // 12345.6 becomes 12 346 or 12,346 before Kč.
        RevenueText.Text      = $"{revenue:N0} Kč";
        UnpaidText.Text       = unpaid.ToString();

        var invoices = db.GetInvoices(companyId);
        // Takes the first ten invoices in the order GetInvoices returns them and formats the
        // amount and issue date for display.
        var recentQuery = invoices.Take(10).Select(i => new
        {
            Number     = i.Number,
            Client     = i.ClientName,
            Amount     = $"{i.TotalWithVat:N0} Kč",
            Date       = i.IssuedDate.ToString("dd.MM.yyyy"),
            Status     = StatusLabel(i.Status)
        });
        RecentInvoicesGrid.ItemsSource = recentQuery.ToList();

        // Free plan box
        RefreshFreePlanBox(companyId);
    }

    private void RefreshFreePlanBox(int companyId)
    {
        var lm = FinSuite.Licensing.LicenseManager.Instance;
        if (!lm.IsFree) { FreePlanDashBox.Visibility = Visibility.Collapsed; return; }

        FreePlanDashBox.Visibility = Visibility.Visible;
        int used = Database.Instance.GetInvoiceCountThisYear(companyId);
        int max  = lm.MaxInvoicesPerYear ?? 50;
        int remaining = Math.Max(0, max - used);
        // Example: 46 used of 50 gives pct 92 and 4 remaining, so the danger branch runs and shows
        // the upgrade button; below 90 the button is hidden.
        int pct = (int)Math.Min(100, used * 100.0 / max);

        FreePlanDashBar.Value   = pct;
        FreePlanDashTitle.Text  = $"Free plán – faktury tento rok: {used} / {max}";

        if (pct >= 100)
        {
            FreePlanDashDetail.Text       = "Dosáhli jste limitu Free plánu. Pro vystavení další faktury přejděte na Pro.";
            FreePlanDashDetail.Foreground  = FindResource("DangerBrush") as System.Windows.Media.Brush;
            FreePlanDashBar.Foreground     = FindResource("DangerBrush") as System.Windows.Media.Brush;
            DashUpgradeBtn.Visibility      = Visibility.Visible;
        }
        else if (pct >= 90)
        {
            FreePlanDashDetail.Text       = $"Zbývá jen {remaining} faktur do limitu Free plánu.";
            FreePlanDashDetail.Foreground  = FindResource("DangerBrush") as System.Windows.Media.Brush;
            FreePlanDashBar.Foreground     = FindResource("DangerBrush") as System.Windows.Media.Brush;
            DashUpgradeBtn.Visibility      = Visibility.Visible;
        }
        else if (pct >= 70)
        {
            FreePlanDashDetail.Text       = $"Zbývá {remaining} faktur. Blížíte se k limitu Free plánu.";
            FreePlanDashDetail.Foreground  = FindResource("WarningBrush") as System.Windows.Media.Brush;
            FreePlanDashBar.Foreground     = FindResource("WarningBrush") as System.Windows.Media.Brush;
            DashUpgradeBtn.Visibility      = Visibility.Collapsed;
        }
        else
        {
            FreePlanDashDetail.Text       = $"Zbývá {remaining} faktur v tomto roce.";
            FreePlanDashDetail.Foreground  = FindResource("TextSecondaryBrush") as System.Windows.Media.Brush;
            FreePlanDashBar.Foreground     = FindResource("PrimaryBrush") as System.Windows.Media.Brush;
            DashUpgradeBtn.Visibility      = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Maps each status to its Czech label; any other value shows as an empty cell.
    /// </summary>
    private static string StatusLabel(Data.Models.InvoiceStatus s) => s switch
    {
        Data.Models.InvoiceStatus.Draft     => "Koncept",
        Data.Models.InvoiceStatus.Issued    => "Vystavena",
        Data.Models.InvoiceStatus.Paid      => "Uhrazena",
        Data.Models.InvoiceStatus.Overdue   => "Po splatnosti",
        Data.Models.InvoiceStatus.Cancelled => "Stornována",
        _ => ""
    };

    /// <summary>
    /// Only switches to the invoices page; if this page is not hosted in a MainWindow, nothing
    /// happens.
    /// </summary>
    private void NewInvoice_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this) as MainWindow;
        window?.NavigateTo("invoices");
    }

    private void NewClient_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this) as MainWindow;
        window?.NavigateTo("clients");
    }

    private void GoInvoices_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this) as MainWindow;
        window?.NavigateTo("invoices");
    }

    private void UpgradePro_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is modal and its result is not read here.
        var dlg = new ProLicenseRequestDialog { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    private void NorveVan_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opens the external web page in the default browser through the shell.
        Process.Start(new ProcessStartInfo("https://www.norvevan.example") { UseShellExecute = true });
    }
}
