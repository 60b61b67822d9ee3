/*
 * Loads every invoice once into a cached list of display rows, with the client name, amounts and
 * dates already formatted as text, and then fills the list from that cache through the status
 * combo box and the search box. Filtering never reads the repositories again. Only loading does,
 * on first display and after a wizard closes with a true result. Both the new and edit paths get a
 * fresh wizard window from the service provider. After each filter pass the empty-state panel is
 * shown or hidden to match the list.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FinSuite.App.Data;
using FinSuite.App.Data.Models;
using FinSuite.App.Views.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace FinSuite.App.Views.Pages;

/// <summary>
/// Invoice list with create/edit sub-wizard.
/// </summary>
public partial class InvoicesPage : UserControl
{
    private readonly InvoiceRepository _invoiceRepo;
    private readonly ClientRepository _clientRepo;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Holds every formatted row from the last load, and filters always start from this list.
    /// </summary>
    private List<InvoiceRow> _allInvoices = [];

    public InvoicesPage(
        InvoiceRepository invoiceRepo,
        ClientRepository clientRepo,
        IServiceProvider serviceProvider)
    {
        _invoiceRepo = invoiceRepo;
        _clientRepo = clientRepo;
        _serviceProvider = serviceProvider;
        InitializeComponent();
        Loaded += OnLoaded;
        // Both controls are checked for null first, so calling this before any data exists only
        // sets the initial empty-state visibility.
        UpdateEmptyState();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadInvoices();
    }

    private void LoadInvoices()
    {
        // Cleared before the try, so a failed load keeps only rows added before the error and
        // never rows from an earlier load.
        _allInvoices = [];
        try
        {
            var invoices = _invoiceRepo.GetAll();
            foreach (var inv in invoices)
            {
                // Looks up each invoice's client one at a time, and a missing client shows as
                // "Unknown".
                var client = _clientRepo.GetById(inv.ClientId);
                _allInvoices.Add(new InvoiceRow(
                    inv.Id,
                    inv.InvoiceNumber,
                    client?.Name ?? "Unknown",
                    FormatCurrency(inv.TotalAmount, inv.Currency),
                    inv.IssueDate.ToString("MMM d, yyyy", CultureInfo.InvariantCulture),
                    inv.DueDate.ToString("MMM d, yyyy", CultureInfo.InvariantCulture),
                    inv.Status.ToString(),
                    inv.Status,
                    inv.IsCorrectiveInvoice,
                    inv.EmailSentDate?.ToString("MMM d, yyyy HH:mm", CultureInfo.InvariantCulture) ?? ""));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Не успяхме да заредим фактурите: {ex.Message}\n\nСигурни ли сте, че бизнес профилът е конфигуриран?",
                "Fin Suite",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Setting the index may raise SelectionChanged, which already filters. The explicit call
        // after it covers the case where the index was already 0 and no event fires.
        ComboStatusFilter.SelectedIndex = 0;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Selection and text events can fire while the XAML is still loading, before InvoiceList
        // exists.
        if (InvoiceList is null) return;

        var filtered = _allInvoices.AsEnumerable();

        // Status filter
        var statusTag = (ComboStatusFilter.SelectedItem as ComboBoxItem)?.Tag as string;
        // An item without a tag, or with a tag that is not an InvoiceStatus name, leaves the
        // status unfiltered.
        if (statusTag is not null
            && Enum.TryParse<InvoiceStatus>(statusTag, out var parsedStatus))
        {
            filtered = filtered.Where(i => i.StatusEnum == parsedStatus);
        }

        // Text search
        var q = TxtSearch.Text.Trim();
        if (q.Length > 0)
        {
            // Matches only the invoice number and the client name, ignoring case. Amounts and
            // dates are not searched.
            filtered = filtered.Where(i =>
                i.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                || i.Client.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        InvoiceList.ItemsSource = filtered.ToList();
        UpdateEmptyState();
    }

    /// <summary>
    /// Получава форматиран валутен низ.
    /// Премахва десетичните нули за кръгли суми (60.00 → 60 лв.).
    /// </summary>
    private static string FormatCurrency(decimal amount, string currency)
    {
        // Whole amounts print without decimals, so 60.00 becomes "60". Others keep two places with
        // the bg-BG decimal comma, so 60.5 becomes "60,50".
        var formatted = amount == Math.Floor(amount)
            ? ((long)amount).ToString(CultureInfo.GetCultureInfo("bg-BG"))
            : amount.ToString("F2", CultureInfo.GetCultureInfo("bg-BG"));

        // Known codes get a symbol. Any other code is appended as given, for example "60 GBP".
        return currency switch
        {
            "EUR" => $"{formatted} €",
            "USD" => $"{formatted} $",
            "BGN" => $"{formatted} лв.",
            _ => $"{formatted} {currency}"
        };
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void OnStatusFilterChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private async void OnNewInvoice(object sender, RoutedEventArgs e)
    {
        var wizard = _serviceProvider.GetRequiredService<InvoiceCreationWindow>();
        // Shows the modal wizard on the UI thread and reads ShowDialogResult after it closes. Only
        // true triggers a reload.
        var result = await System.Windows.Application.Current.Dispatcher
            .InvokeAsync(() => { wizard.ShowDialog(); return wizard.ShowDialogResult; });

        if (result == true)
            LoadInvoices();
    }

    private async void OnEditInvoice(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no row selected does nothing.
        if (InvoiceList.SelectedItem is not InvoiceRow row)
            return;

        // Loads the newest stored version for the row's Id. If none is found, the wizard is not
        // opened.
        var invoice = _invoiceRepo.GetLatestVersionById(row.Id);
        if (invoice is null)
            return;

        var wizard = _serviceProvider.GetRequiredService<InvoiceCreationWindow>();
        // Must run before the dialog is shown so the wizard opens with this invoice's data.
        wizard.LoadExistingInvoice(invoice);

        var result = await System.Windows.Application.Current.Dispatcher
            .InvokeAsync(() => { wizard.ShowDialog(); return wizard.ShowDialogResult; });

        if (result == true)
            LoadInvoices();
    }

    private void UpdateEmptyState()
    {
        if (InvoiceList is null || EmptyState is null) return;
        // Counts the filtered items, so a filter that matches nothing also shows the empty state.
        EmptyState.Visibility = InvoiceList.Items.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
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
