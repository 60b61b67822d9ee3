/*
 * Shows the invoices of the first company returned by Database.Instance and lets the user filter
 * and act on them. Refresh loads the invoices into the cached _all list, rebuilds the year
 * choices, and ApplyFilter turns the matching invoices into InvoiceRow items for the grid. The
 * context menu, the double-click and the quick ✓ button find the invoice by the selected row's Id.
 * They then either change its status through SaveInvoice or open InvoiceDialog, and afterwards
 * call Refresh so the cache, the filters and the grid reload together. Each time the context menu
 * opens, its items are shown, hidden or disabled to match the selected row's status.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FinSuite.App.Data;
using FinSuite.App.Data.Models;
using FinSuite.App.Views.Dialogs;
using FinSuite.Licensing;

namespace FinSuite.App.Views.Pages;

public partial class InvoicesPage : Page
{
    /// <summary>
    /// Id of the company whose invoices are shown; it stays 0 until Refresh finds at least one
    /// company, and ApplyFilter does nothing while it is 0.
    /// </summary>
    private int _companyId;
    /// <summary>
    /// Invoices cached by the last Refresh, headers only; the filters, the year list and the delete
    /// warning read this list, while the status-changing handlers load the invoice with its items.
    /// </summary>
    private List<Invoice> _all = new();

    public InvoicesPage()
    {
        InitializeComponent();
        // The menu is built in code after InitializeComponent because it attaches to InvoicesGrid,
        // which exists only once the XAML has loaded.
        BuildContextMenu();
        // Setting SelectedIndex in InitFilters raises Filter_Changed, but ApplyFilter returns
        // early because _companyId is still 0; the grid is first filled by Page_Loaded.
        InitFilters();
    }

    /// <summary>
    /// These items are kept as fields so InvoicesContextMenu_Opened can show, hide or disable them
    /// for the selected row.
    /// </summary>
    private MenuItem _markPaidItem = null!;
    private MenuItem _markUnpaidItem = null!;
    private MenuItem _correctiveItem = null!;
    private MenuItem _cancelInvoiceItem = null!;

    private void InitFilters()
    {
        // These labels must match the strings returned by StatusLabel exactly, because ApplyFilter
        // filters by comparing labels, not enum values.
        StatusFilterCombo.Items.Add("Všechny");
        StatusFilterCombo.Items.Add("Koncept");
        StatusFilterCombo.Items.Add("Vystavena");
        StatusFilterCombo.Items.Add("Uhrazena");
        StatusFilterCombo.Items.Add("Po splatnosti");
        StatusFilterCombo.Items.Add("Stornována");
        StatusFilterCombo.SelectedIndex = 0;

        YearFilterCombo.Items.Add("Všechny");
        YearFilterCombo.SelectedIndex = 0;
    }

    private void BuildContextMenu()
    {
        var editItem = new MenuItem { Header = "✏️  Upravit" };
        editItem.Click += Edit_Click;

        _markPaidItem = new MenuItem { Header = "✓  Označit jako uhrazenou" };
        _markPaidItem.Click += MarkPaid_Click;

        // The item starts collapsed; InvoicesContextMenu_Opened sets the real visibility of both
        // paid items before the menu appears.
        _markUnpaidItem = new MenuItem { Header = "↩  Označit jako neuhrazenou", Visibility = Visibility.Collapsed };
        _markUnpaidItem.Click += MarkUnpaid_Click;

        _correctiveItem = new MenuItem { Header = "📄  Vytvořit opravnou fakturu" };
        _correctiveItem.Click += CreateCorrective_Click;

        _cancelInvoiceItem = new MenuItem { Header = "🚫  Stornovat fakturu" };
        _cancelInvoiceItem.Click += CancelInvoice_Click;

        var deleteItem = new MenuItem { Header = "🗑  Smazat" };
        deleteItem.Click += DeleteInvoice_Click;

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(editItem);
        contextMenu.Items.Add(_markPaidItem);
        contextMenu.Items.Add(_markUnpaidItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(_correctiveItem);
        contextMenu.Items.Add(_cancelInvoiceItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(deleteItem);
        contextMenu.Opened += InvoicesContextMenu_Opened;

        InvoicesGrid.ContextMenu = contextMenu;
    }

    /// <summary>
    /// Runs on every opening, so the item states always follow the row that is selected at that
    /// moment.
    /// </summary>
    private void InvoicesContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var row = InvoicesGrid.SelectedItem as InvoiceRow;
        if (row == null)
        {
            // OfType skips the Separator entries, which are not MenuItems.
            foreach (var item in InvoicesGrid.ContextMenu.Items.OfType<MenuItem>())
            {
                item.IsEnabled = false;
            }
            return;
        }

        // Re-enable all items when a row is selected
        foreach (var item in InvoicesGrid.ContextMenu.Items.OfType<MenuItem>())
        {
            // The blanket enable runs first so that the per-status rule for the corrective item
            // below has the final say; visibility set in earlier openings is reset separately
            // below.
            item.IsEnabled = true;
        }

        // Show/hide MarkPaid vs MarkUnpaid
        _markPaidItem.Visibility = row.StatusEnum != InvoiceStatus.Paid ? Visibility.Visible : Visibility.Collapsed;
        // Exactly one of the two paid items is visible: a Paid invoice offers only the unpaid
        // action, and any other status offers only the paid action.
        _markUnpaidItem.Visibility = row.StatusEnum == InvoiceStatus.Paid ? Visibility.Visible : Visibility.Collapsed;

        // Enable/disable corrective item based on status
        _correctiveItem.IsEnabled = !row.IsCorrectiveInvoice && row.StatusEnum is InvoiceStatus.Issued or InvoiceStatus.Paid or InvoiceStatus.Overdue;

        // Show/hide storno item based on status
        _cancelInvoiceItem.Visibility = row.StatusEnum is InvoiceStatus.Issued or InvoiceStatus.Overdue ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e) => Refresh();

    public void Refresh()
    {
        // Only the first company is used; if there are none, the grid is cleared while _all and
        // _companyId keep their previous values.
        var companies = Database.Instance.GetCompanies();
        if (companies.Count == 0) { InvoicesGrid.ItemsSource = null; return; }
        _companyId = companies[0].Id;
        // Overdue statuses are updated in the database before loading, so the fetched list and the
        // status filter already reflect them.
        Database.Instance.UpdateOverdueStatuses(_companyId);
        _all = Database.Instance.GetInvoices(_companyId);
        // The year list is rebuilt from the freshly loaded _all before ApplyFilter runs, so the
        // filter reads a year that still has invoices.
        RefreshYearFilter();
        ApplyFilter();
        // Keep the invoice usage shown in the main window current.
        (Window.GetWindow(this) as MainWindow)?.RefreshInvoiceUsage();
    }

    private void RefreshYearFilter()
    {
        // The selected text is remembered so the user's year choice survives a reload whenever
        // that year still has invoices.
        var currentSelection = YearFilterCombo.SelectedItem as string;
        // The handler is detached because Clear and the re-selection would each raise
        // SelectionChanged and run ApplyFilter on a half-built list; Refresh calls ApplyFilter
        // once afterwards.
        YearFilterCombo.SelectionChanged -= Filter_Changed;
        YearFilterCombo.Items.Clear();
        YearFilterCombo.Items.Add("Všechny");
        // Years come from issue dates only, without duplicates and newest first; two invoices from
        // one year and one from an earlier year give two entries, the later year first.
        foreach (var year in _all.Select(i => i.IssuedDate.Year).Distinct().OrderByDescending(y => y))
        {
            YearFilterCombo.Items.Add(year.ToString());
        }
        YearFilterCombo.SelectedItem = currentSelection;
        // If the remembered year is gone or nothing was selected, the index is -1, and the
        // selection falls back to the all-years entry at index 0.
        if (YearFilterCombo.SelectedIndex < 0) YearFilterCombo.SelectedIndex = 0;
        YearFilterCombo.SelectionChanged += Filter_Changed;
    }

    private void ApplyFilter()
    {
        if (_companyId == 0) return;
        // The search text is trimmed, so whitespace alone means no text filter.
        var q = SearchBox.Text.Trim();
        var statusSel = StatusFilterCombo.SelectedItem as string ?? "Všechny";
        var yearSel = YearFilterCombo.SelectedItem as string ?? "Všechny";

        IEnumerable<Invoice> filtered = _all;
        // A match is a case-insensitive substring of either the invoice number or the client name.
        if (!string.IsNullOrEmpty(q))
            filtered = filtered.Where(i =>
                i.Number.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                i.ClientName.Contains(q, StringComparison.OrdinalIgnoreCase));
        // Status is matched by its label; an unknown enum value maps to an empty label, so it only
        // appears under the all-statuses entry.
        if (statusSel != "Všechny")
            filtered = filtered.Where(i => StatusLabel(i.Status) == statusSel);
        // TryParse guards the year, so a non-numeric selection leaves the year unfiltered.
        if (yearSel != "Všechny" && int.TryParse(yearSel, out var year))
            filtered = filtered.Where(i => i.IssuedDate.Year == year);

        // The query is materialized with ToList so the grid gets a fixed list. The N0 format
        // rounds the amount to whole units, and a missing EmailSentAt shows as empty text.
        InvoicesGrid.ItemsSource = filtered.Select(i => new InvoiceRow(
            i.Id, i.Number, i.ClientName,
            $"{i.TotalWithVat:N0} Kč",
            i.IssuedDate.ToString("dd.MM.yyyy"),
            i.DueDate.ToString("dd.MM.yyyy"),
            StatusLabel(i.Status), i.Status, i.IsCorrectiveInvoice,
            i.EmailSentAt.HasValue ? i.EmailSentAt.Value.ToString("dd.MM.yyyy") : "")).ToList();
    }

    private void NewInvoice_Click(object sender, RoutedEventArgs e)
    {
        // Creating an invoice is limited by the license; when this year's limit
        // is reached, the Pro license request dialog is shown instead.
        var license = LicenseManager.Instance;
        // Only new invoices created from this button go through the license check; the other
        // actions open the editor directly.
        var countThisYear = Database.Instance.GetInvoiceCountThisYear(_companyId);
        if (!license.CanAddInvoice(countThisYear))
        {
            // The dialog is shown modally, and after it closes the method returns without opening
            // the editor.
            new ProLicenseRequestDialog { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }

        OpenEditor(null);
    }
    private void InvoicesGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (InvoicesGrid.SelectedItem is not InvoiceRow row) return;
        // A fresh copy is read from the database instead of the cached _all entry; a null result
        // makes OpenEditorWithWarning return without doing anything.
        OpenEditorWithWarning(Database.Instance.GetInvoice(row.Id));
    }
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (InvoicesGrid.SelectedItem is not InvoiceRow row) return;
        OpenEditorWithWarning(Database.Instance.GetInvoice(row.Id));
    }

    /// <summary>
    /// Paid, issued and overdue invoices need a Yes answer before the editor opens; drafts and
    /// cancelled invoices open directly.
    /// </summary>
    private void OpenEditorWithWarning(Invoice? inv)
    {
        if (inv == null) return;
        if (inv.Status == InvoiceStatus.Paid)
        {
            var confirm = MessageBox.Show(
                $"Faktura je označená jako uhrazená. Opravdu ji chcete upravit?\n\nZvažte raději vytvoření opravné faktury.",
                "Upravit uhrazenou fakturu",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
        }
        else if (inv.Status == InvoiceStatus.Issued || inv.Status == InvoiceStatus.Overdue)
        {
            var confirm = MessageBox.Show(
                $"Faktura je již vystavená. Úprava vystavené faktury může mít právní důsledky.\n\nOpravdu chcete fakturu upravit?",
                "Upravit vystavěnou fakturu",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
        }
        OpenEditor(inv);
    }
    private void MarkPaid_Click(object sender, RoutedEventArgs e)
    {
        if (InvoicesGrid.SelectedItem is not InvoiceRow row) return;
        // The invoice is read with its items, because SaveInvoice replaces the stored items with
        // the ones it is given and the cached _all entries carry none; Refresh then replaces the
        // whole cache.
        var inv = Database.Instance.GetInvoice(row.Id);
        if (inv == null) return;
        var result = MessageBox.Show($"Opravdu chcete fakturu {inv.Number} označit jako zaplacenou?", "Označit jako uhrazenou",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        inv.Status = InvoiceStatus.Paid;
        // The paid date is always today; the user does not choose it.
        inv.PaidDate = DateTime.Today;
        Database.Instance.SaveInvoice(inv);
        Refresh();
    }
    private void MarkUnpaid_Click(object sender, RoutedEventArgs e)
    {
        if (InvoicesGrid.SelectedItem is not InvoiceRow row) return;
        var inv = Database.Instance.GetInvoice(row.Id);
        if (inv == null) return;
        var result = MessageBox.Show($"Opravdu chcete fakturu {inv.Number} označit jako neuhrazenou?", "Označit jako neuhrazenou",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        // Reverting sets the status back to Issued and clears the paid date.
        inv.Status = InvoiceStatus.Issued;
        inv.PaidDate = null;
        Database.Instance.SaveInvoice(inv);
        Refresh();
    }
    private void CancelInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (InvoicesGrid.SelectedItem is not InvoiceRow row) return;
        var inv = Database.Instance.GetInvoice(row.Id);
        if (inv == null) return;
        var result = MessageBox.Show(
            $"Opravdu chcete stornovat fakturu {inv.Number}?\n\nStornovaná faktura zůstane v evidenci. Pro anulaci pohledávky zvažte také vytvoření opravné faktury.",
            "Stornovat fakturu",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        // Only the status changes here; the amounts and the paid date stay as they are, and the
        // invoice remains in the list.
        inv.Status = InvoiceStatus.Cancelled;
        Database.Instance.SaveInvoice(inv);
        Refresh();
    }
    private void CreateCorrective_Click(object sender, RoutedEventArgs e)
    {
        if (InvoicesGrid.SelectedItem is not InvoiceRow row) return;
        // The invoice is loaded from the database rather than taken from _all, and its Items are
        // copied into the corrective invoice.
        var inv = Database.Instance.GetInvoice(row.Id);
        if (inv == null) return;
        // The company supplies the default number of due days and the fallback bank account.
        var company = Database.Instance.GetCompany(_companyId);
        if (company == null) return;

        // Create corrective invoice as a copy of the original with negated amounts
        var corrective = new Invoice
        {
            CompanyId = _companyId,
            ClientId = inv.ClientId,
            ClientName = inv.ClientName,
            ClientIco = inv.ClientIco,
            ClientDic = inv.ClientDic,
            ClientStreet = inv.ClientStreet,
            ClientCity = inv.ClientCity,
            ClientZip = inv.ClientZip,
            ClientEmail = inv.ClientEmail,
            IssuedDate = DateTime.Today,
            DueDate = DateTime.Today.AddDays(company.DefaultDueDays),
            Status = InvoiceStatus.Draft,
            PaymentMethod = inv.PaymentMethod,
            BankAccount = inv.BankAccount ?? company.BankAccount,
            VariableSymbol = inv.VariableSymbol,
            IsCorrectiveInvoice = true,
            OriginalInvoiceId = inv.Id,
            OriginalInvoiceNumber = inv.Number,
            Note = $"Opravná faktura k faktuře {inv.Number}",
            Items = inv.Items.Select(i => new InvoiceItem
            {
                Description = i.Description,
                Quantity = i.Quantity,
                Unit = i.Unit,
                UnitPrice = -i.UnitPrice,
                VatRate = i.VatRate,
                Total = -i.Total,
            }).ToList()
        };
        // The totals are recomputed from the negated prices. For example, quantity 2 at unit price
        // -100 with 21 % VAT gives -200 without VAT, -42 VAT and -242 with VAT.
        corrective.TotalWithoutVat = corrective.Items.Sum(i => i.Quantity * i.UnitPrice);
        corrective.TotalVat = corrective.Items.Sum(i => i.Quantity * i.UnitPrice * i.VatRate / 100);
        corrective.TotalWithVat = corrective.TotalWithoutVat + corrective.TotalVat;

        // The corrective invoice is only passed to the editor; nothing is saved in this method.
        OpenEditor(corrective);
    }
    private void DeleteInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (InvoicesGrid.SelectedItem is not InvoiceRow row) return;
        var inv = _all.FirstOrDefault(i => i.Id == row.Id);
        if (inv == null) return;

        string message;
        MessageBoxImage icon;
        // The warning depends on status: paid, issued and overdue invoices get a warning icon and
        // a longer text, while drafts and cancelled invoices get a plain question.
        if (inv.Status == InvoiceStatus.Paid)
        {
            message = $"Faktura {row.Number} je označená jako uhrazená.\n\n" +
                      $"Smazání může narušit evidenci příjmů.\n\n" +
                      $"Opravdu chcete fakturu smazat? Tuto akci nelze vrátit zpět.";
            icon = MessageBoxImage.Warning;
        }
        else if (inv.Status == InvoiceStatus.Issued || inv.Status == InvoiceStatus.Overdue)
        {
            message = $"Faktura {row.Number} je vystavená.\n\n" +
                      $"Zvažte raději vytvoření opravné faktury.\n\n" +
                      $"Opravdu chcete fakturu smazat? Tuto akci nelze vrátit zpět.";
            icon = MessageBoxImage.Warning;
        }
        else
        {
            message = $"Opravdu chcete smazat fakturu {row.Number}? Tuto akci nelze vrátit zpět.";
            icon = MessageBoxImage.Question;
        }

        var result = MessageBox.Show(message, "Smazat fakturu", MessageBoxButton.YesNo, icon);
        if (result != MessageBoxResult.Yes) return;
        // Deletion uses the row's Id and happens only after a Yes answer.
        Database.Instance.DeleteInvoice(row.Id);
        Refresh();
    }
    /// <summary>
    /// A null invoice opens the dialog for a new invoice; the page reloads only when the dialog
    /// returns true, so cancelling leaves the grid unchanged.
    /// </summary>
    private void OpenEditor(Invoice? invoice)
    {
        var dlg = new InvoiceDialog(_companyId, invoice) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) Refresh();
    }
    private void QuickPaid_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is bound to the row Id; the pattern accepts only a boxed int, so any
        // other Tag makes the click do nothing.
        if (sender is not Button { Tag: int id }) return;
        var inv = Database.Instance.GetInvoice(id);
        if (inv == null) return;
        // Unlike MarkPaid_Click, no confirmation is asked, and the button acts on any status.
        inv.Status = InvoiceStatus.Paid;
        inv.PaidDate = DateTime.Today;
        Database.Instance.SaveInvoice(inv);
        Refresh();
    }
    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Returns the labels used by both the grid's status column and the status filter; they must
    /// stay in step with the entries added in InitFilters.
    /// </summary>
    private static string StatusLabel(InvoiceStatus s) => s switch
    {
        InvoiceStatus.Draft => "Koncept",
        InvoiceStatus.Issued => "Vystavena",
        InvoiceStatus.Paid => "Uhrazena",
        InvoiceStatus.Overdue => "Po splatnosti",
        InvoiceStatus.Cancelled => "Stornována",
        _ => ""
    };
}

/// <summary>View model for a row in the invoices list.</summary>
internal record InvoiceRow(
    int Id,
    string Number,
    string Client,
    string Amount,
    string Issued,
    string Due,
    string Status,
    InvoiceStatus StatusEnum,
    bool IsCorrectiveInvoice,
    string EmailSentDate);
