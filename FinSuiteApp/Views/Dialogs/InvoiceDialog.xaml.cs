/*
 * Edits one invoice in a modal window, starting from a stored invoice, a prefilled corrective
 * draft, or nothing. The constructor wires the item grid and totals, then fills the form from the
 * invoice. TryBuildInvoice is the single path from form to model: it validates the inputs, then
 * writes them into the shared _invoice, which saving, exporting and e-mailing all read. Saving and
 * marking paid persist through the database singleton and close the window with a positive
 * DialogResult. Exports and e-mail prefer the stored copy of the invoice and otherwise use a
 * validated build from the form.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FinSuite.App.Data;
using FinSuite.App.Data.Models;
using FinSuite.App.Services;
using FinSuite.App.ViewModels;
using FinSuite.Licensing;
using Microsoft.Win32;

namespace FinSuite.App.Views.Dialogs;

public partial class InvoiceDialog : Window
{
    private readonly int _companyId;
    private readonly Company _company;
    /// <summary>
    /// Mutable model that the form is written into; client fields change on every client selection,
    /// the rest only after TryBuildInvoice passes its checks.
    /// </summary>
    private Invoice _invoice;
    /// <summary>
    /// True also for a passed-in invoice with Id 0, which is how a prefilled corrective draft gets
    /// a fresh number and today's dates.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Editable rows behind the grid; they are the only item source until TryBuildInvoice copies
    /// them into _invoice.Items.
    /// </summary>
    private readonly ObservableCollection<InvoiceItemRow> _items = new();

    public InvoiceDialog(int companyId, Invoice? existing = null)
    {
        InitializeComponent();
        _companyId = companyId;
        // Company settings drive numbering, VAT handling, due days and default bank account for
        // the whole dialog.
        _company = Database.Instance.GetCompany(companyId)!;
        _isNew = existing == null || existing.Id == 0;
        _invoice = existing ?? new Invoice { CompanyId = companyId };

        var vatColumn = new DataGridComboBoxColumn
        {
            Header = "DPH %",
            Width = new DataGridLength(58),
            ItemsSource = new[] { 0, 12, 21 },
            SelectedItemBinding = new System.Windows.Data.Binding("VatRate")
            {
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            }
        };
        // Column 4 is the text "DPH %" column from the markup; it is removed and a combo column
        // offering only 0, 12 and 21 takes its place, so the rate can't be typed freely.
        ItemsGrid.Columns.RemoveAt(4);
        ItemsGrid.Columns.Insert(4, vatColumn);

        // Non-payers get no rate column and an info banner; only VAT payers see and must fill the
        // taxable supply date.
        if (!_company.IsVatPayer)
        {
            vatColumn.Visibility = Visibility.Collapsed;
            VatInfoBanner.Visibility = Visibility.Visible;
        }
        else
        {
            DuzpPanel.Visibility = Visibility.Visible;
        }

        ItemsGrid.ItemsSource = _items;
        // Subscribing before PopulateFields adds the stored rows makes every row, loaded or new,
        // recalculate totals whenever one of its properties changes.
        _items.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (InvoiceItemRow row in e.NewItems)
                    row.PropertyChanged += (_, _) => RecalcTotals();
            RecalcTotals();
        };

        // A correction can only be made for a stored, non-corrective invoice that has already been
        // issued, paid or is overdue.
        CorrectiveBtn.Visibility = (!_isNew && !_invoice.IsCorrectiveInvoice &&
            (_invoice.Status == InvoiceStatus.Issued ||
             _invoice.Status == InvoiceStatus.Paid ||
             _invoice.Status == InvoiceStatus.Overdue))
            ? Visibility.Visible : Visibility.Collapsed;

        MarkPaidBtn.Visibility = (!_isNew &&
            (_invoice.Status == InvoiceStatus.Issued || _invoice.Status == InvoiceStatus.Overdue))
            ? Visibility.Visible : Visibility.Collapsed;

        // Clients load before the other fields; selecting the stored client fires
        // ClientCombo_SelectionChanged, which refreshes a draft's client snapshot from the current
        // client record and leaves that of an issued invoice as it was stored.
        LoadClients();
        PopulateFields();
        RecalcTotals();
    }

    private void LoadClients()
    {
        var clients = Database.Instance.GetClients(_companyId);
        ClientCombo.ItemsSource = clients;
        // If the stored client id is no longer in the list, nothing is selected and saving stops
        // at the client check.
        if (_invoice.ClientId.HasValue)
            ClientCombo.SelectedItem = clients.FirstOrDefault(c => c.Id == _invoice.ClientId.Value);
    }

    private void PopulateFields()
    {
        TitleLabel.Text = _isNew
            ? (_invoice.IsCorrectiveInvoice ? "Nová opravná faktura" : "Nová faktura")
            : $"Faktura {_invoice.Number}";

        if (_invoice.IsCorrectiveInvoice)
        {
            CorrectiveBanner.Visibility = Visibility.Visible;
            CorrectiveBannerText.Text = !string.IsNullOrEmpty(_invoice.OriginalInvoiceNumber)
                ? $"Opravná faktura (dobropis) k faktuře {_invoice.OriginalInvoiceNumber}"
                : "Opravná faktura / dobropis";
        }
        // Setting the number fires Number_TextChanged, which fills the variable symbol with its
        // digits; the next line runs afterwards, so a stored invoice keeps its saved variable
        // symbol.
        NumberInput.Text = _isNew ? GenerateNumber() : _invoice.Number;
        VsInput.Text = _isNew ? ToVs(NumberInput.Text) : _invoice.VariableSymbol ?? "";
        IssuedDateInput.Text = (_isNew ? DateTime.Today : _invoice.IssuedDate).ToString("dd.MM.yyyy");
        DueDateInput.Text = (_isNew ? DateTime.Today.AddDays(_company.DefaultDueDays) : _invoice.DueDate).ToString("dd.MM.yyyy");
        BankAccountInput.Text = _invoice.BankAccount ?? _company.BankAccount ?? "";
        NoteInput.Text = _invoice.Note ?? "";
        // The taxable supply date falls back to the issue date of a stored invoice, or today for a
        // new one.
        DuzpInput.Text = (_invoice.TaxableSupplyDate ?? (_isNew ? DateTime.Today : _invoice.IssuedDate)).ToString("dd.MM.yyyy");
        StatusLabel.Text = StatusText(_invoice.Status);

        // Select payment method
        foreach (ComboBoxItem item in PaymentMethodCombo.Items)
        {
            // Tags hold enum names; if none matches, the markup's SelectedIndex 0 (bank transfer)
            // stays selected.
            if (item.Tag?.ToString() == _invoice.PaymentMethod.ToString())
            {
                PaymentMethodCombo.SelectedItem = item;
                break;
            }
        }

        foreach (var item in _invoice.Items)
            _items.Add(new InvoiceItemRow
            {
                Description = item.Description,
                Quantity = item.Quantity,
                Unit = item.Unit,
                UnitPrice = item.UnitPrice,
                VatRate = item.VatRate
            });
    }

    /// <summary>
    /// Joins the prefix, the last two digits of the current year and the company's next sequence
    /// padded to three digits, e.g. "FA", the year digits and 7 give "FA" + year + "007". The
    /// sequence only advances when Save stores a new invoice, as a draft or issued.
    /// </summary>
    private string GenerateNumber()
    {
        var prefix = _company.InvoicePrefix ?? "FA";
        var year = DateTime.Today.Year.ToString().Substring(2);
        var seq = _company.NextInvoiceNumber.ToString("D3");
        return $"{prefix}{year}{seq}";
    }

    /// <summary>
    /// Keeps only the digits in their order, e.g. "FA-12/007" becomes "12007".
    /// </summary>
    private static string ToVs(string number)
        => new(number.Where(char.IsDigit).ToArray());

    private static string StatusText(InvoiceStatus s) => s switch
    {
        InvoiceStatus.Draft     => "Koncept",
        InvoiceStatus.Issued    => "Vystavena",
        InvoiceStatus.Paid      => "Uhrazena",
        InvoiceStatus.Overdue   => "Po splatnosti",
        InvoiceStatus.Cancelled => "Stornována",
        _ => ""
    };

    /// <summary>
    /// The null check covers the event firing before VsInput exists. Clearing the number leaves the
    /// variable symbol as it was, and any manual symbol is overwritten on the next number edit.
    /// </summary>
    private void Number_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (VsInput != null && !string.IsNullOrEmpty(NumberInput.Text))
            VsInput.Text = ToVs(NumberInput.Text);
    }

    /// <summary>
    /// Copies the client's details into the invoice so the document keeps them even if the client
    /// record later changes. The selection made while the window loads leaves a non-draft's
    /// snapshot alone.
    /// </summary>
    private void ClientCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ClientCombo.SelectedItem is not Client client) return;
        if (!IsLoaded && _invoice.Status != InvoiceStatus.Draft) return;
        _invoice.ClientId = client.Id;
        _invoice.ClientName = client.Name;
        _invoice.ClientIco = client.Ico;
        _invoice.ClientDic = client.Dic;
        _invoice.ClientStreet = client.Street;
        _invoice.ClientCity = client.City;
        _invoice.ClientZip = client.Zip;
        _invoice.ClientEmail = client.Email;
    }

    /// <summary>
    /// New rows default to 21 % for VAT payers and 0 % otherwise.
    /// </summary>
    private void AddItem_Click(object sender, RoutedEventArgs e)
        => _items.Add(new InvoiceItemRow { VatRate = _company.IsVatPayer ? 21 : 0 });

    private void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is InvoiceItemRow row)
            _items.Remove(row);
    }

    /// <summary>
    /// Deferred to background priority so the edited cell's binding has written its value to the
    /// row before totals are read.
    /// </summary>
    private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.InvokeAsync(RecalcTotals, DispatcherPriority.Background);

    /// <summary>
    /// Each line is quantity × unit price, and VAT is that times rate / 100, e.g. 2 × 150 at 21 %
    /// gives base 300, VAT 63, total 363. Nothing is rounded here; N2 only formats for display.
    /// </summary>
    private void RecalcTotals()
    {
        var subtotal = _items.Sum(r => r.Quantity * r.UnitPrice);
        var vat = _items.Sum(r => r.Quantity * r.UnitPrice * r.VatRate / 100m);
        var total = subtotal + vat;
        SubtotalLabel.Text = $"{subtotal:N2} Kč";
        VatLabel.Text = $"{vat:N2} Kč";
        TotalLabel.Text = $"{total:N2} Kč";
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its message; _invoice is only
    /// written once every check has passed, so a failed build leaves it unchanged.
    /// </summary>
    private bool TryBuildInvoice(InvoiceStatus status, out string error)
    {
        error = null;
        if (ClientCombo.SelectedItem is not Client)
        {
            error = "Vyberte klienta.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(NumberInput.Text))
        {
            error = "Zadejte číslo faktury.";
            return false;
        }
        if (!TryParseDate(IssuedDateInput.Text, out var issuedDate))
        {
            error = "Neplatný formát data vystavení (očekáváno: dd.MM.yyyy).";
            return false;
        }
        if (!TryParseDate(DueDateInput.Text, out var dueDate))
        {
            error = "Neplatný formát data splatnosti (očekáváno: dd.MM.yyyy).";
            return false;
        }
        if (_items.Count == 0)
        {
            error = "Přidejte alespoň jednu položku faktury.";
            return false;
        }

        var invoiceNumber = NumberInput.Text.Trim();
        // Uniqueness is per company; the invoice's own id is excluded so re-saving a stored
        // invoice under its own number passes, while new invoices exclude id 0.
        if (Database.Instance.InvoiceNumberExists(_companyId, invoiceNumber, _isNew ? 0 : _invoice.Id))
        {
            error = $"Číslo faktury \"{invoiceNumber}\" je již použito. Zvolte jiné číslo.";
            return false;
        }
        // Drafts may be saved without the company tax ID; issuing as a VAT payer requires it.
        if (status == InvoiceStatus.Issued && _company.IsVatPayer && string.IsNullOrEmpty(_company.Dic))
        {
            error = "Pro plátce DPH je vyžadováno DIČ firmy. Doplňte jej v Nastavení.";
            return false;
        }

        if (_company.IsVatPayer)
        {
            if (!TryParseDate(DuzpInput.Text, out var duzp))
            {
                error = "Neplatný formát DUZP (očekáváno: dd.MM.yyyy).";
                return false;
            }
            _invoice.TaxableSupplyDate = duzp;
        }
        else
        {
            _invoice.TaxableSupplyDate = null;
        }

        _invoice.CompanyId = _companyId;
        _invoice.Number = NumberInput.Text.Trim();
        _invoice.VariableSymbol = VsInput.Text.Trim();
        _invoice.IssuedDate = issuedDate;
        _invoice.DueDate = dueDate;
        _invoice.BankAccount = BankAccountInput.Text.Trim();
        _invoice.Note = NoteInput.Text.Trim();
        _invoice.Status = status;
        _invoice.PaymentMethod = (PaymentMethodCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
        {
            "Cash" => PaymentMethod.Cash,
            "Card" => PaymentMethod.Card,
            _ => PaymentMethod.BankTransfer
        };

        // Order follows the row position in the grid, so reordering rows is what persists as item
        // order.
        _invoice.Items = _items.Select((r, i) => new InvoiceItem
        {
            Order = i,
            Description = r.Description,
            Quantity = r.Quantity,
            Unit = r.Unit,
            UnitPrice = r.UnitPrice,
            VatRate = r.VatRate,
            Total = r.Total
        }).ToList();

        // Same formulas as RecalcTotals, so stored totals match the figures shown in the dialog.
        _invoice.TotalWithoutVat = _items.Sum(r => r.Quantity * r.UnitPrice);
        _invoice.TotalVat = _items.Sum(r => r.Quantity * r.UnitPrice * r.VatRate / 100);
        _invoice.TotalWithVat = _invoice.TotalWithoutVat + _invoice.TotalVat;

        return true;
    }

    private void SaveDraft_Click(object sender, RoutedEventArgs e)
        => Save(InvoiceStatus.Draft);

    private void Issue_Click(object sender, RoutedEventArgs e)
    {
        // The yearly invoice limit is only checked when issuing a new invoice; re-issuing a stored
        // one or saving a draft is not counted.
        var manager = LicenseManager.Instance;
        var countThisYear = Database.Instance.GetInvoiceCountThisYear(_companyId);
        if (_isNew && !manager.CanAddInvoice(countThisYear))
        {
            new ProLicenseRequestDialog { Owner = this }.ShowDialog();
            return;
        }
        Save(InvoiceStatus.Issued);
    }

    private void Save(InvoiceStatus status)
    {
        if (!TryBuildInvoice(status, out var error))
        {
            MessageBox.Show(error, "Chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The invoice is written before the sequence moves, so a failed build never consumes a
        // number.
        Database.Instance.SaveInvoice(_invoice);

        // Increment the counter only once, when a new invoice is first stored, draft or issued.
        if (_isNew)
        {
            // A stored draft already holds its number, so the next generated number moves past it
            // and issuing the draft later does not advance it again.
            _company.NextInvoiceNumber++;
            Database.Instance.SaveCompany(_company);
        }

        StatusLabel.Text = StatusText(status);
        (Application.Current.MainWindow as MainWindow)?.RefreshInvoiceUsage();
        // Setting DialogResult closes the modal window and reports success to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Only the exact day.month.four-digit-year form is accepted, e.g. "05.03.2024" parses and
    /// "5.3.2024" does not.
    /// </summary>
    private static bool TryParseDate(string? s, out DateTime result)
        => DateTime.TryParseExact(s!.Trim(), "dd.MM.yyyy",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out result);

    private void CreateCorrective_Click(object sender, RoutedEventArgs e)
    {
        // Reads the stored invoice rather than the form, so unsaved edits in this dialog never
        // reach the correction.
        var original = Database.Instance.GetInvoice(_invoice.Id);
        if (original == null) return;

        // Negating unit prices and keeping quantities turns every line into a credit, e.g. 2 × 150
        // at 21 % becomes 2 × -150, base -300 and VAT -63.
        var corrective = new Invoice
        {
            CompanyId = _companyId,
            ClientId = original.ClientId,
            ClientName = original.ClientName,
            ClientIco = original.ClientIco,
            ClientDic = original.ClientDic,
            ClientStreet = original.ClientStreet,
            ClientCity = original.ClientCity,
            ClientZip = original.ClientZip,
            ClientEmail = original.ClientEmail,
            IssuedDate = DateTime.Today,
            DueDate = DateTime.Today.AddDays(_company.DefaultDueDays),
            Status = InvoiceStatus.Draft,
            PaymentMethod = original.PaymentMethod,
            BankAccount = original.BankAccount ?? _company.BankAccount,
            VariableSymbol = original.VariableSymbol,
            IsCorrectiveInvoice = true,
            OriginalInvoiceId = original.Id,
            OriginalInvoiceNumber = original.Number,
            Note = $"Opravná faktura k faktuře {original.Number}",
            Items = original.Items.Select(i => new InvoiceItem
            {
                Description = i.Description,
                Quantity = i.Quantity,
                Unit = i.Unit,
                UnitPrice = -i.UnitPrice,
                VatRate = i.VatRate,
                Total = -i.Total
            }).ToList()
        };
        corrective.TotalWithoutVat = corrective.Items.Sum(i => i.Quantity * i.UnitPrice);
        corrective.TotalVat = corrective.Items.Sum(i => i.Quantity * i.UnitPrice * i.VatRate / 100);
        corrective.TotalWithVat = corrective.TotalWithoutVat + corrective.TotalVat;

        // The nested dialog treats this Id 0 draft as new, so it shows a freshly generated number
        // and variable symbol and today's dates, while client, note and bank account carry over.
        // Saving it also closes this dialog.
        var dlg = new InvoiceDialog(_companyId, corrective) { Owner = this };
        if (dlg.ShowDialog() == true)
            DialogResult = true;
    }

    private void MarkPaid_Click(object sender, RoutedEventArgs e)
    {
        // Only stored invoices can be marked paid; the paid date is always today.
        if (_invoice.Id == 0) return;
        _invoice.Status = InvoiceStatus.Paid;
        _invoice.PaidDate = DateTime.Today;
        Database.Instance.SaveInvoice(_invoice);
        StatusLabel.Text = StatusText(InvoiceStatus.Paid);
        MarkPaidBtn.Visibility = Visibility.Collapsed;
        // A paid invoice can still receive a correction, so that button appears once the status
        // changes.
        CorrectiveBtn.Visibility = Visibility.Visible;
        (Application.Current.MainWindow as MainWindow)?.RefreshInvoiceUsage();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => Close();

    // ── Export ────────────────────────────────────────────────────────────────

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // Either the stored invoice reloaded from the database or, when unsaved, a validated build
        // from the form; null means the user has already been shown why.
        var saved = GetSavedOrCurrentInvoice();
        if (saved == null) return;

        var dlg = new SaveFileDialog
        {
            Title = "Uložit PDF faktury",
            Filter = "PDF soubor|*.pdf",
            FileName = $"Faktura_{saved.Number}.pdf"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            InvoicePdfService.Generate(saved, _company, dlg.FileName);
            var open = MessageBox.Show($"PDF bylo uloženo.\n\n{dlg.FileName}\n\nOtevřít soubor?",
                "PDF exportováno", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (open == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Chyba při generování PDF:\n{ex.Message}",
                "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A button's context menu normally opens on right click; opening it here makes a left click
    /// show the provider choices.
    /// </summary>
    private void SendEmailMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn) btn.ContextMenu!.IsOpen = true;
    }

    private void SendGmail_Click(object sender, RoutedEventArgs e)
        => SendViaProvider("https://mail.google.com/mail/?view=cm&fs=1&to={email}&su={subject}&body={body}");

    private void SendOutlook_Click(object sender, RoutedEventArgs e)
        => SendViaProvider("https://outlook.live.com/mail/0/deeplink/compose?to={email}&subject={subject}&body={body}");

    private void SendSeznam_Click(object sender, RoutedEventArgs e)
        => SendViaProvider("https://email.seznam.cz/?to={email}&subject={subject}&body={body}");

    private void SendDefaultMail_Click(object sender, RoutedEventArgs e)
        => SendViaProvider("mailto:{email}?subject={subject}&body={body}");

    /// <summary>
    /// Each template carries {email}, {subject} and {body} placeholders, which are replaced with
    /// URI-escaped values. The PDF is saved first because a compose link can't carry an attachment;
    /// Explorer is then opened with the file selected so the user can attach it.
    /// </summary>
    private void SendViaProvider(string urlTemplate)
    {
        var saved = GetSavedOrCurrentInvoice();
        if (saved == null) return;

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "FinSuite", "Faktury");
        Directory.CreateDirectory(dir);
        // A fixed name per invoice number, so each send overwrites the previous PDF of the same
        // invoice. Characters a file name can't hold, such as the slash in "FA-12/007", become "_".
        var pdfPath = Path.Combine(dir,
            $"Faktura_{string.Join("_", saved.Number.Split(Path.GetInvalidFileNameChars()))}.pdf");
        try { InvoicePdfService.Generate(saved, _company, pdfPath); }
        catch (Exception ex)
        {
            MessageBox.Show($"Nepodařilo se vytvořit PDF:\n{ex.Message}", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var encodedSubject = Uri.EscapeDataString($"Faktura {saved.Number}");
        var encodedBody = Uri.EscapeDataString(
            $"Dobrý den,\r\n\r\nv příloze zasíláme fakturu {saved.Number}.\r\n\r\nS pozdravem\r\n{_company.Name}");
        var encodedTo = Uri.EscapeDataString(saved.ClientEmail ?? "");
        var url = urlTemplate
            .Replace("{email}", encodedTo)
            .Replace("{subject}", encodedSubject)
            .Replace("{body}", encodedBody);

        // Launch failures are ignored; the send time is still recorded below.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{pdfPath}\"") { UseShellExecute = true }); } catch { }

        // Only invoices that exist in the database get the send time stored.
        if (saved.Id > 0)
        {
            saved.EmailSentAt = DateTime.Now;
            Database.Instance.SaveInvoice(saved);
            // The dialog's own copy gets it too, so a later save or mark paid keeps it.
            _invoice.EmailSentAt = saved.EmailSentAt;
        }

        if (string.IsNullOrEmpty(saved.ClientEmail))
            MessageBox.Show("Klient nemá vyplněný e-mail — pole \"Komu\" bude prázdné.\r\n\r\nPDF faktury:\r\n" + pdfPath,
                "Odeslat fakturu", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ExportsMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn) btn.ContextMenu!.IsOpen = true;
    }

    /// <summary>
    /// The export files are all built from the same export record and differ only in format, file
    /// filter, default name and text encoding.
    /// </summary>
    private void ExportIsdoc_Click(object sender, RoutedEventArgs e)
    {
        var data = BuildExportData();
        if (data == null) return;
        var xml = ExportService.ToIsdoc(data);
        SaveExport(xml, "ISDOC soubor|*.isdoc", $"Faktura_{_invoice.Number}.isdoc", System.Text.Encoding.UTF8);
    }

    private void ExportPohoda_Click(object sender, RoutedEventArgs e)
    {
        // On a free licence this export is refused with a message; the ISDOC export has no such
        // check.
        if (LicenseManager.Instance.IsFree)
        {
            MessageBox.Show(
                "Export do Pohoda XML je dostupný ve verzi Pro.\n\nSpravovat licenci: Sidebar → Licence",
                "Pro funkce", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var data = BuildExportData();
        if (data == null) return;
        var xml = ExportService.ToPohoda(data);
        SaveExport(xml, "XML soubor|*.xml", $"Faktura_{_invoice.Number}_Pohoda.xml",
            System.Text.Encoding.GetEncoding("windows-1250"));
    }

    private void ExportMoney_Click(object sender, RoutedEventArgs e)
    {
        if (LicenseManager.Instance.IsFree)
        {
            MessageBox.Show(
                "Export do Money S3 XML je dostupný ve verzi Pro.\n\nSpravovat licenci: Sidebar → Licence",
                "Pro funkce", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var data = BuildExportData();
        if (data == null) return;
        var xml = ExportService.ToMoneyS3(data);
        SaveExport(xml, "XML soubor|*.xml", $"Faktura_{_invoice.Number}_Money.xml",
            System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Missing company and client address parts become empty strings, and the bank account falls
    /// back to the company's, so exports always get a value there.
    /// </summary>
    private InvoiceExportData? BuildExportData()
    {
        var inv = GetSavedOrCurrentInvoice();
        if (inv == null) return null;
        return new InvoiceExportData(
            inv.Number, inv.IssuedDate, inv.DueDate, inv.TaxableSupplyDate,
            _company.Name, _company.Ico, _company.Dic,
            _company.Street ?? "", _company.City ?? "", _company.Zip ?? "",
            inv.ClientName, inv.ClientIco ?? "", inv.ClientDic,
            inv.ClientStreet ?? "", inv.ClientCity ?? "", inv.ClientZip ?? "", inv.ClientEmail,
            inv.Items.Select(i => new InvoiceItemExport(
                i.Description, i.Quantity, i.Unit, i.UnitPrice, i.VatRate, i.Total)).ToList(),
            inv.TotalWithoutVat, inv.TotalVat, inv.TotalWithVat,
            inv.BankAccount ?? _company.BankAccount ?? "",
            inv.VariableSymbol, inv.PaymentMethod,
            _company.IsVatPayer, inv.IsCorrectiveInvoice);
    }

    /// <summary>
    /// The caller picks the encoding, since the target formats expect different ones; write errors
    /// are shown rather than thrown.
    /// </summary>
    private static void SaveExport(string content, string filter, string defaultName,
        System.Text.Encoding encoding)
    {
        var dlg = new SaveFileDialog { Title = "Uložit export", Filter = filter, FileName = defaultName };
        if (dlg.ShowDialog() != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, content, encoding);
            MessageBox.Show($"Export uložen:\n{dlg.FileName}", "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Chyba při ukládání:\n{ex.Message}", "Chyba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private Invoice? GetSavedOrCurrentInvoice()
    {
        // A stored invoice is reloaded so exports reflect what was saved, not unsaved edits in the
        // form.
        if (_invoice.Id > 0)
        {
            var reloaded = Database.Instance.GetInvoice(_invoice.Id);
            if (reloaded != null) return reloaded;
        }
        // Fallback: build from current form (not yet saved)
        if (!TryBuildInvoice(_invoice.Status == InvoiceStatus.Draft ? InvoiceStatus.Draft : InvoiceStatus.Issued, out var error))
        {
            MessageBox.Show($"Uložte nebo vystavte fakturu nejprve.\n{error}", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return _invoice;
    }
}
