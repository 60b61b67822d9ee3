/*
 * Opens where the Free plan's yearly invoice limit stops a new invoice, and from the dashboard's
 * upgrade button. It says that the limit is reached or near and what Pro gives, from Plans.All,
 * and leads to LicenseDialog for entering a key.
 */
using System.Windows;
using FinSuite.Licensing;

namespace FinSuite.App.Views.Dialogs;

public partial class ProLicenseRequestDialog : Window
{
    public ProLicenseRequestDialog()
    {
        InitializeComponent();
        var free = Plans.All[LicensePlan.Free];
        var pro  = Plans.All[LicensePlan.Pro];
        LimitText.Text = $"Plán {free.Label} umožňuje vystavit nejvýše {free.MaxInvoicesPerYear} faktur ročně " +
                         "a tento limit je vyčerpán nebo se blíží.";
        ProText.Text   = $"Plán {pro.Label}: až {pro.MaxCompanies} firem, " +
                         (pro.MaxInvoicesPerYear is int max ? $"{max} faktur ročně" : "neomezený počet faktur") +
                         $", {pro.PriceCzk} Kč.";
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        new LicenseDialog { Owner = this }.ShowDialog();
        // A key that was accepted ends the request.
        if (!LicenseManager.Instance.IsFree) Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
